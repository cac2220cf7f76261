/*
 * Connects an electrical system to an upstream panel in Revit and turns a failed SelectPanel call
 * into a message the user can act on. The kind of error is told apart by searching the exception
 * message for fixed phrases. A caught Revit InvalidOperationException yields false after a message
 * instead of propagating.
 */
using System;
using System.Diagnostics;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.Exceptions;


namespace ZallaNix.Utilities.Extensions
{
    public static class ElecExtensions
    {
        public static bool SetPanel(this ElectricalSystem es, FamilyInstance upstreamPanel, FamilyInstance downstreamDevice)
        {
            // A null panel returns false without showing any message.
            if (upstreamPanel == null)
            {
                return false;
            }
            else
            {
                try
                {
                    // Only Revit's InvalidOperationException is caught; other exceptions reach the
                    // caller.
                    es.SelectPanel(upstreamPanel);
                }
                catch (Autodesk.Revit.Exceptions.InvalidOperationException e)
                {
                    // Matching depends on the text of Revit's message; text that matches none of
                    // the phrases falls through to the generic message, which shows it verbatim.
                    if (e.Message.Contains("circular"))
                    {
                        DMUtil.MessageBox("Cannot connect to this panel.\n\nThe connection would create a loop in your panels.");
                    }
                    else if (e.Message.Contains("enough slots"))
                    {
                        DMUtil.MessageBox("Cannot connect to this panel.\n\nThere are no free circuits to connect to.");
                    }
                    else if (e.Message.Contains("panel and circuit do not match"))
                    {
                        // A circuit voltage of zero gets its own dialog with a manual workaround
                        // instead of a mismatch report.
                        if (es.Voltage == 0)
                        {
                            int r = DMUtil.DoTaskDialog("Cannot connect to to this panel.", "There is a bug in Revit that causes the voltage on " + downstreamDevice.Name + " to appear to be 0.\n\nSOLUTION:\nConnect the device manually using standard Revit commands.\nDraw the feeder using the \"Redraw Feeder\" command.", "Report this bug to Autodesk", true);
                            // A result of 1 from DoTaskDialog opens a web page in the default
                            // browser through the shell.
                            if (r == 1)
                            {
                                DMUtil.MessageBox("We created a wish list item on the Autodesk forums to request that they fix this bug.\n\nWhen you press \"OK\", the wish list item will be opened in your browser.\n\nLog in to your Autodesk account and vote for this item to be fixed.");
                                Process.Start(new ProcessStartInfo("https://forums.autodesk.com/t5/revit-ideas/set-electricalsystem-voltage-when-set-as-instance-parameter/idi-p/10970077") { UseShellExecute = true });
                            }
                        }
                        else if (DistributionEquipment.GetVoltageSystem(upstreamPanel) == null)
                        {
                            // Reached when the upstream panel has no distribution system at all.
                            DMUtil.MessageBox("The distribution system on " + upstreamPanel.Name + " has not been set.\n\nRevit requires a distribution system in order to make a connection.\n\nSet the distribution system, then try again.");
                        }
                        else
                        {
                            string _extra_display = "";
                            // Prefers the panel's secondary distribution system for the report and
                            // falls back to the primary one.
                            DistributionSysType dst = DistributionEquipment.GetSecondaryVoltageSystem(upstreamPanel);
                            if (dst == null)
                            {
                                dst = DistributionEquipment.GetVoltageSystem(upstreamPanel);
                            }
                            if (dst != null)
                            {
                                _extra_display = "\n\n" + upstreamPanel.Name + " Distribution System: " + dst.Name;
                            }
                            else
                            {
                                _extra_display = "\n\n" + upstreamPanel.Name + " Distribution System: None";
                            }
                            // The value from RevitGetVoltsConversion is formatted with N0, which
                            // rounds away decimals, so 277.4 shows as "277V".
                            _extra_display += "\n" + downstreamDevice.Name + " Voltage: " + DMUtil.RevitGetVoltsConversion(es.Voltage).ToString("N0") + "V";
                            DMUtil.MessageBox("Cannot connect to this panel.\n\nVoltages do not match." + _extra_display);
                        }
                    }
                    else
                    {
                        DMUtil.MessageBox("Cannot connect to this panel. Revit reported the following error:\n\n" + e.Message);
                    }
                    // Every caught case returns false after its message, so callers only need to
                    // check the return value.
                    return false;
                }
                return true;
            }
        }
    }
}
