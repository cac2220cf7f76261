using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using LicenseServer;
using LogicNP.CryptoLicensing;
using ZallaNix.UIForm;

namespace ZallaNix;

/// <summary>
/// The add-in's licence state. <c>pp</c> is the licence file issued to the customer (company, licence
/// ID, seats, floating or not, end date); <c>cl</c> is the licence code stored on this computer, which
/// carries the user alone or, beside a licence file, as the safety licence while the file is not in force.
/// Feature 1 of <c>cl</c> makes the licence permanent: its end date then ends support and upgrades, and a
/// version released after that date is not covered. Without a licence in force the add-in runs in demo
/// mode and replaces the labels it writes (<see cref="DemoValue(string)"/>).
/// </summary>
public static partial class DMLicense
{
    public static CryptoLicense cl = new CryptoLicense();
    public static ServerLicense pp = new ServerLicense();

    public static bool bUsingSafety = false;
    public static string sSafetyLicenseReason = "";

    public const string sDemo = "DEMO";

    static bool bLoaded = false;
    static bool bFileLoaded = false;
    // "" while a licence is in force, otherwise what the user is told.
    static string sLicenseProblem = "";

    // Documents configured in this session (Main.ConfigureDocument/ConfigureFamily); dropped on close.
    static readonly HashSet<Document> hashConfiguredDocs = new HashSet<Document>();

    public static void Load()
    {
        bLoaded = true;
        bFileLoaded = pp.Load();
        bool bCodeValid = cl.Load();

        string sFileProblem = bFileLoaded ? LicenseFileProblem() : "";
        bUsingSafety = bFileLoaded && bCodeValid;
        sSafetyLicenseReason = bUsingSafety ? sFileProblem : "";

        if ((bFileLoaded && sFileProblem == "") || bCodeValid)
            sLicenseProblem = "";
        else if (bFileLoaded)
            sLicenseProblem = sFileProblem;
        else
            sLicenseProblem = "No license is activated on this computer.";
    }

    static string LicenseFileProblem()
    {
        if (pp.EffectiveEndDate != DateTime.MinValue && pp.EffectiveEndDate < DateTime.Now && !cl.IsFeaturePresentEx(1))
            return $"The license expired on {pp.EffectiveEndDate.ToShortDateString()}.";
        if (pp.IsFloating() && !pp.CheckOut())
            return pp.LastError;
        return "";
    }

    /// <summary>True while no licence in force covers this version: the add-in runs as a demo (trial).</summary>
    public static bool IsDemo
    {
        get
        {
            if (!bLoaded) Load();
            return LicenseProblem(Main.releaseDate) != "";
        }
    }

    /// <summary>
    /// Checks the licence alone (no document set-up). A permanent licence covers only the versions
    /// released before its support and upgrades ended (releaseDate). With showMessage the user is told why
    /// the check failed. The licence belongs to the computer, not to uidoc's document.
    /// </summary>
    public static bool CheckJustLicense(bool showMessage, UIDocument uidoc, DateTime releaseDate)
    {
        Load();
        string sProblem = LicenseProblem(releaseDate);
        if (sProblem == "") return true;

        if (showMessage)
            DMUtil.MessageBox(sProblem + "\n\nUse Help > Update License to activate your license.");
        return false;
    }

    // What keeps the licence from covering a version released on releaseDate; "" when it does.
    static string LicenseProblem(DateTime releaseDate)
    {
        if (sLicenseProblem == "" && cl.IsFeaturePresentEx(1))
        {
            DateTime supportEnd = SupportEndDate();
            if (supportEnd < releaseDate)
                return $"Support and upgrades for your permanent license ended on {supportEnd.ToShortDateString()}, before this version was released on {releaseDate.ToShortDateString()}.";
        }
        return sLicenseProblem;
    }

    // The end date of a permanent licence's support: the licence file's, else the licence code's.
    static DateTime SupportEndDate()
    {
        if (bFileLoaded && pp.EffectiveEndDate != DateTime.MinValue) return pp.EffectiveEndDate;
        if (cl.HasDateExpires) return cl.DateExpires;
        return DateTime.MaxValue;
    }

    /// <summary>The licence state shown in the activation dialog.</summary>
    public static string GetExpirationText()
    {
        Load();
        if (sLicenseProblem != "") return sLicenseProblem;
        DateTime end = bFileLoaded ? pp.EffectiveEndDate : cl.HasDateExpires ? cl.DateExpires : DateTime.MinValue;
        if (end == DateTime.MinValue) return "Your license does not expire.";
        if (cl.IsFeaturePresentEx(1)) return $"Permanent license. Support and upgrades expire on {end.ToShortDateString()}.";
        return $"Your license expires on {end.ToShortDateString()}.";
    }

    /// <summary>
    /// A label the add-in writes (schedule names and headers, circuit labels, device addresses, riser
    /// text): in demo mode it is replaced with the demo text, so the numbers still show but the output
    /// can't be used as it stands.
    /// </summary>
    public static string DemoValue(string value)
    {
        return IsDemo ? sDemo : value;
    }

    /// <summary>A shared parameter's text copied onto a riser graphic; replaced like any other label.</summary>
    public static string DemoValue(Guid guid, string value)
    {
        return DemoValue(value);
    }

    /// <summary>Replaces each line of a multi-line label in demo mode.</summary>
    public static string DemoLines(string lines)
    {
        if (!IsDemo || lines == null) return lines;
        return string.Join("\n", lines.Split('\n').Select(DemoValue));
    }

    public static bool IsDocConfigured(Document doc)
    {
        return hashConfiguredDocs.Contains(doc);
    }

    public static void MarkDocConfigured(Document doc)
    {
        hashConfiguredDocs.Add(doc);
    }

    public static void RemoveDocument(Document doc)
    {
        hashConfiguredDocs.Remove(doc);
    }

    /// <summary>
    /// Checks the floating licence back in so another user can take it (Help > Check In); the next
    /// licence check checks one out again.
    /// </summary>
    public static void CloseNetworkSession(bool clearDatabase)
    {
        if (pp.Load() && pp.IsFloating())
        {
            pp.CheckIn(clearDatabase);
            DMUtil.MessageBox("Your floating license has been checked in.");
        }
        else
        {
            DMUtil.MessageBox("No floating license is checked out on this computer.");
        }
    }

    /// <summary>
    /// The activation dialog's Activate button: the email, licence code and password go to the licence
    /// server for the licence file. The email is kept for the next time.
    /// </summary>
    public static void btnActivate_Click(ILicenseActivateDialog dialog)
    {
        string email = dialog.EmailText.Trim();
        string code = dialog.LicenseCodeText.Trim();
        if (code == "")
        {
            DMUtil.MessageBox("Enter your license code.");
            dialog.FocusAndSelectLicenseCode();
            return;
        }
        if (dialog.PasswordText == "")
        {
            DMUtil.MessageBox("Enter your password.");
            dialog.FocusAndSelectPassword();
            return;
        }

        DMUtil.RegPut("email", email);
        if (!pp.Activate(email, code, dialog.PasswordText))
        {
            DMUtil.MessageBox("The license could not be activated.\n\n" + pp.LastError);
            dialog.FocusAndSelectLicenseCode();
            return;
        }

        Load();
        DMUtil.MessageBox("License activated.\n\n" + GetExpirationText());
        dialog.CloseDialog();
    }
}
