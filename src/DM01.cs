/*
 * Three help commands, each running inside a DMAnalytics.BeginCommand scope. Each registers its
 * name with ArmCommand and routes any exception to DMCommand.HandleException before returning
 * Failed. One opens the location held in Main.sDocBase. Another builds an about dialog with
 * version, contact and license lines, and the third hands off to Version.Check. The about dialog's
 * license lines come from one of two sources, chosen by whether DMLicense.pp.Load() returns true.
 */
using ZallaNix.UIForm;

namespace ZallaNix;

[Transaction(TransactionMode.Manual)]
public class cmd_Z_01_Help_Help : IExternalCommand
{
    /// <summary>
    /// The same name string is passed to analytics and to HandleException, so changing it changes
    /// what both receive.
    /// </summary>
    public static string name = "Help";

    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        using (DMAnalytics.BeginCommand())
        {
            try
            {
                DMAnalytics.ArmCommand(name);

                ProcessStartInfo processStartInfo = new ProcessStartInfo(Main.sDocBase);
                // Shell execution lets the operating system open the path or address with its
                // default handler. Without it, Process.Start would try to launch it as an
                // executable.
                processStartInfo.UseShellExecute = true;
                Process.Start(processStartInfo);
            }
            catch (Exception ex)
            {
                DMCommand.HandleException(name, commandData.Application.Application, ex);
                return Result.Failed;
            }

            return Result.Succeeded;
        }
    }
}

[Transaction(TransactionMode.Manual)]
public class cmd_Z_09_Help_About : IExternalCommand
{
    public static string name = "About";

    public Result Execute(ExternalCommandData? commandData, ref string? message, ElementSet? elements)
    {
        using (DMAnalytics.BeginCommand())
        {
            try
            {
                DMThread.currentForm = null;
                // DMLicense.Load() is called before any license field below is read.
                DMLicense.Load();
                DMAnalytics.ArmCommand(name);

                // Each piece is either empty or begins with a newline, so they can be concatenated
                // directly into the dialog text; an empty piece adds nothing.
                string licenseTypeString = "";
                string CompanyString = "";
                string QuantityOrderedString = "";
                string sEffectiveEndDate = "";

                if (DMLicense.pp.Load())
                {
                    CompanyString = $"\nLicensed to {DMLicense.pp.Customer.CompanyName}\nLicense ID {DMLicense.pp.LicenseID.ToString()}";

                    if (DMLicense.pp.IsFloating())
                    {
                        QuantityOrderedString = $"\n{DMLicense.pp.QuantityOrdered.ToString()} Floating{DMUtil.MakePlural(DMLicense.pp.QuantityOrdered, " License", " Licenses")}";
                    }
                    else
                    {
                        QuantityOrderedString = $"\n{DMLicense.pp.QuantityOrdered.ToString()}{DMUtil.MakePlural(DMLicense.pp.QuantityOrdered, " License", " Licenses")}";
                    }

                    // DateTime.MinValue means there is no end date, so no expiry line is added.
                    // When IsFeaturePresentEx(1) is true, the wording speaks of support and
                    // upgrades rather than the license. Tense is chosen by comparing against the
                    // local time now.
                    if (DMLicense.pp.EffectiveEndDate != DateTime.MinValue)
                    {
                        if (DMLicense.cl.IsFeaturePresentEx(1))
                        {
                            if (DMLicense.pp.EffectiveEndDate < DateTime.Now)
                            {
                                sEffectiveEndDate = $"\nPermanent license\nSupport and upgrades expired on {DMLicense.pp.EffectiveEndDate.ToShortDateString()}";
                            }
                            else
                            {
                                sEffectiveEndDate = $"\nPermanent license\nSupport and upgrades expire on {DMLicense.pp.EffectiveEndDate.ToShortDateString()}";
                            }
                        }
                        else
                        {
                            sEffectiveEndDate = $"\nLicense expires on {DMLicense.pp.EffectiveEndDate.ToShortDateString()}";
                        }
                    }

                    // The extra block starts with a blank line. It then gives the stored reason,
                    // or a default sentence when the reason is empty. Last comes at most one
                    // expiry line, with a fixed date taking precedence over a count of usage days.
                    if (DMLicense.bUsingSafety)
                    {
                        sEffectiveEndDate += "\n\n";

                        if (DMLicense.sSafetyLicenseReason != "")
                        {
                            sEffectiveEndDate += $"{DMLicense.sSafetyLicenseReason}\n";
                        }
                        else
                        {
                            sEffectiveEndDate += "License is properly configured.\n";
                        }

                        if (DMLicense.cl.HasDateExpires)
                        {
                            sEffectiveEndDate += $"Safety license expires on {DMLicense.cl.DateExpires.ToShortDateString()}";
                        }
                        else if (DMLicense.cl.HasMaxUniqueUsageDays)
                        {
                            sEffectiveEndDate += $"Safety license expires in {DMLicense.cl.RemainingUniqueUsageDays} more {DMUtil.MakePlural(DMLicense.cl.RemainingUniqueUsageDays, @"day", "days")} of use";
                        }
                    }
                }
                else
                {
                    // Without a successful pp.Load(), the details come from the "Company" and
                    // "Licenses" user-data fields. A null or empty value, or a license count of
                    // "0", leaves that line out.
                    CompanyString = DMLicense.cl.GetUserDataFieldValue("Company", "#");

                    if ((CompanyString != null) && (CompanyString != ""))
                    {
                        CompanyString = $"\nLicensed to {CompanyString}";
                    }
                    else
                    {
                        CompanyString = "";
                    }

                    QuantityOrderedString = DMLicense.cl.GetUserDataFieldValue("Licenses", "#");

                    if ((QuantityOrderedString == null) || (QuantityOrderedString == "") ||
                        (QuantityOrderedString == "0"))
                    {
                        QuantityOrderedString = "";
                    }
                    else
                    {
                        // The count is shown exactly as stored. atoi parses it only to choose
                        // between the singular and plural suffix.
                        QuantityOrderedString = $"\n{QuantityOrderedString}{DMUtil.MakePlural(DMUtil.atoi(QuantityOrderedString), " License", " Licenses")}";
                    }

                    sEffectiveEndDate = "";

                    // Only the first available limit is reported, in this order: a fixed expiry
                    // date, then remaining unique-usage days, then remaining usage days. Zero
                    // remaining days reads as expired.
                    if (DMLicense.cl.HasDateExpires)
                    {
                        if (DMLicense.cl.IsFeaturePresentEx(1))
                        {
                            if (DMLicense.cl.DateExpires < DateTime.Now)
                            {
                                sEffectiveEndDate = $"\nPermanent license\nSupport and upgrades expired on {DMLicense.cl.DateExpires.ToShortDateString()}";
                            }
                            else
                            {
                                sEffectiveEndDate = $"\nPermanent license\nSupport and upgrades expire on {DMLicense.cl.DateExpires.ToShortDateString()}";
                            }
                        }
                        else
                        {
                            sEffectiveEndDate = $"\nLicense expires on {DMLicense.cl.DateExpires.ToShortDateString()}";
                        }
                    }
                    else if (DMLicense.cl.HasMaxUniqueUsageDays)
                    {
                        if (DMLicense.cl.RemainingUniqueUsageDays == 0)
                        {
                            sEffectiveEndDate = "\nLicense has expired";
                        }
                        else
                        {
                            sEffectiveEndDate = $"\nLicense expires after {DMLicense.cl.RemainingUniqueUsageDays} more {DMUtil.MakePlural(DMLicense.cl.RemainingUniqueUsageDays, "day", "days")} of use";
                        }

                    }
                    else if (DMLicense.cl.HasMaxUsageDays)
                    {
                        if (DMLicense.cl.RemainingUsageDays == 0)
                        {
                            sEffectiveEndDate = "\nLicense has expired";
                        }
                        else
                        {
                            // The end date is projected from today in UTC. For example, 10
                            // remaining days shows the date ten days ahead in the short date
                            // pattern.
                            sEffectiveEndDate = $"\nLicense expires on {DateTime.UtcNow.AddDays(DMLicense.cl.RemainingUsageDays).ToShortDateString()}";
                        }
                    }
                }

                //add a blank line if we have either company or license
                if (((CompanyString != "") || (QuantityOrderedString != "")) || (sEffectiveEndDate != ""))
                {
                    // Every non-empty license piece already starts with its own newline, so this
                    // extra one leaves a blank line between the contact block and the license
                    // lines. With no license details, the text ends at the contact line.
                    licenseTypeString = "\n";
                }

                var dialog = new TaskDialog("About FireBIM")
                {
                    MainInstruction = "FireBIM",
                    MainContent =
                        $"{Version.Name}\n{Version.Build}\n\nCopyright 2026\n\nContact Information:\nsupport@vendor.example\n1-555-010-0100 x2{licenseTypeString}{CompanyString}{QuantityOrderedString}{sEffectiveEndDate}",
                    CommonButtons = TaskDialogCommonButtons.Ok,
                    DefaultButton = TaskDialogResult.Ok,
                    TitleAutoPrefix = false
                };
                // Choosing this link is the only way the dialog returns CommandLink1. It opens the
                // privacy page through the shell, while OK simply closes the dialog.
                dialog.AddCommandLink(TaskDialogCommandLinkId.CommandLink1, "View Privacy Policy");

                // Show the dialog
                TaskDialogResult result = dialog.Show();
                if (result == TaskDialogResult.CommandLink1)
                {
                    ProcessStartInfo privacyStartInfo = new ProcessStartInfo("https://www.vendor.example/privacy");
                    privacyStartInfo.UseShellExecute = true;
                    Process.Start(privacyStartInfo);
                }
            }
            catch (Exception ex)
            {
                DMCommand.HandleException(name, commandData.Application.Application, ex);
                return Result.Failed;
            }

            return Result.Succeeded;
        }
    }
}

[Transaction(TransactionMode.Manual)]
public class cmd_Z_07_Help_CheckForUpdates : IExternalCommand
{
    public static string name = "Check for Updates";

    public Result Execute(ExternalCommandData? commandData, ref string? message, ElementSet? elements)
    {
        using (DMAnalytics.BeginCommand())
        {
            try
            {
                DMAnalytics.ArmCommand(name);
                DMThread.currentForm = null;

                // Finding and reporting updates happens entirely inside Version.Check. This
                // command only supplies the application plus the analytics and error wrapping.
                Version.Check(true, commandData.Application.Application);
            }
            catch (Exception ex)
            {
                DMCommand.HandleException(name, commandData.Application.Application, ex);
                return Result.Failed;
            }

            return Result.Succeeded;
        }
    }
}
