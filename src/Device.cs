/*
 * Computes alarm and standby load, speaker wattage and strobe candela rating for one Revit family
 * instance, and writes them back to the element's parameters. The constructor reads the instance
 * and family info records and sums the loads of the instance's connectors. It then resolves
 * speaker power and strobe rating, each by trying the instance's own settings first and falling
 * back to the family type's settings. The static SetDeviceInfo overloads build a Device and pass
 * it to SetDeviceInfoHelper, which writes the parameters inside a transaction; the batch overload
 * runs many devices in one transaction and collects the IDs that failed. The load-calculation
 * methods work separately on MEP connectors: they total positive connector loads and pick out
 * motor loads by each connector's wire configuration.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using ZallaNix.UIForm;
using ZallaNix.Utilities.Extensions;
using ZallaNix.Utilities.Shared;

namespace ZallaNix
{
    public partial class Device
    {
        //Variables
        private double m_dStrobeCandelaRating = 0;
        /// <summary>
        /// Backing store for speaker wattage, also exposed through an absolute-value property.
        /// </summary>
        private double m_dSpeakerPower = 0;

        private DMElementInfo _infoFamily = null;
        private DMElementInfo _infoDevice = null;
        /// <summary>
        /// -1 marks the family type index as not yet looked up; IxFamilyType fills it on first
        /// read.
        /// </summary>
        private int _ixFamilyType = -1;

        public FamilyInstance device { get; private set; }  = null;

        private double _dAlarmLoad = 0;
        private double _dStandbyLoad = 0;

        /// <summary>
        /// Order matters here: the info records are loaded before GetSpeakerPower and
        /// GetStrobeCandelaRating run, because both read InfoDevice, InfoFamily and IxFamilyType.
        /// </summary>
        public Device(FamilyInstance device)
        {
            this.device = device;
            _infoDevice = ElementInfo.GetFamilyInstanceInfo(device);
            _infoFamily = ElementInfo.GetFamilyInfo(device.Symbol.Family);

            var availableConnectors = CustomConnectorLoadHelper.GetInstanceConnectors(device);
            foreach (var connector in availableConnectors)
            {
                // A connector whose load cannot be read is skipped, so it adds nothing to either
                // total. Loads from all other connectors accumulate; for example, connectors with
                // alarm loads 0.05 and 0.1 give dAlarmLoad 0.15.
                if(!Circuit.TryGetDeviceLoad(device, connector.Description, out var fireLoad, -1d))
                {
                    continue;
                }
                dAlarmLoad += fireLoad.AlarmLoad;
                dStandbyLoad += fireLoad.StandbyLoad;
            }

            _dSpeakerPower = GetSpeakerPower();
            _dStrobeCandelaRating = GetStrobeCandelaRating();
        }



        /// <summary>
        /// Get strobe Candela Rating 
        /// Strobe is determined (1) by the instance info. If Strobe_Yes (2), test instance info. If Strobe_UseCustom (3), get calue from instance info CandelaRating, if Standard (4) get value from the map,
        /// if Tying (5) get value from symbol if it has sharedParameter
        /// </summary>
        public double _dStrobeCandelaRating
        {
            // Reads are always non-negative, whatever the resolver stored.
            get => Math.Abs(m_dStrobeCandelaRating);
            private set => m_dStrobeCandelaRating = value;
        }

        /// <summary>
        /// Uses the default ToString, so 75 becomes "75" and 15.5 becomes "15.5".
        /// </summary>
        private string _sStrobeCandelaRating
        { get => _dStrobeCandelaRating.ToString(); }


        #region Strobe Candela Rating
        /// <summary>
        /// Any code that is not a key in _strobeCandelaMap gives 0 rather than an error.
        /// </summary>
        private double GetCandelaFromMap(int iStrobeCandelaRating)
        {
            if (_strobeCandelaMap.TryGetValue(iStrobeCandelaRating, out var value))
            {
                return value;
            }
            else
                return 0;
        }

        /// <summary>
        /// The instance setting wins whenever it is an explicit No or Yes; the family type is
        /// consulted only when the instance is neither. If both are undecided, the result is 0.
        /// </summary>
        private double GetStrobeCandelaRating()
        {
            if( GetStrobeFromInstance(out var dStrobeCandelaRating))
                return dStrobeCandelaRating;

            if( GetStrobeFromFamily(out dStrobeCandelaRating))
                return dStrobeCandelaRating;

            return 0.0;
        }

        /// <summary>
        /// Same precedence as GetStrobeCandelaRating, but any family value other than No counts as
        /// having a strobe. A device whose instance and family are both undecided therefore reports
        /// true.
        /// </summary>
        private bool HasStrobe()
        {
            int iStrobe = InfoDevice.GetInt(InstanceFields.iStrobe);
            if (iStrobe == InstanceFields.Values.iNo)
                return false;
            if (iStrobe == InstanceFields.Values.iYes)
                return true;
            int iFamilyStrobe = InfoFamily.GetInt(IxFamilyType, FamilyFields.iStrobe);
            if (iFamilyStrobe == FamilyFields.Values.iNo)
                return false;
            return true;
        }

        /// <summary>
        /// Returns true only when the family type says No or Yes, and No gives a rating of 0. For
        /// Yes, the rating comes from a custom number, a named shared parameter on the device, or
        /// otherwise the candela map.
        /// </summary>
        private bool GetStrobeFromFamily(out double dStrobeCandelaRating)
        {
            dStrobeCandelaRating = 0;

            int iFamilyStrobe = InfoFamily.GetInt(IxFamilyType, FamilyFields.iStrobe);
            if (iFamilyStrobe == FamilyFields.Values.iNo || iFamilyStrobe == FamilyFields.Values.iYes)
            {
                if (iFamilyStrobe == FamilyFields.Values.iYes)
                {
                    int iStrobeCandelaRating = InfoFamily.GetInt(IxFamilyType, FamilyFields.iStrobeCandelaRating);
                    if (iStrobeCandelaRating == FamilyFields.Values.iCustom)
                    {
                        dStrobeCandelaRating = InfoFamily.GetDouble(IxFamilyType, FamilyFields.dStrobeCandelaRating);
                    }
                    else if (iStrobeCandelaRating == FamilyFields.Values.iUseSharedParameter)
                    {
                        // The shared parameter is read from the placed instance, not from the
                        // family, and its text is parsed as a number.
                        string sSharedParameter = InfoFamily.GetString(IxFamilyType, FamilyFields.sStrobeCandelaRating_SharedParameter);
                        DMSharedParameterClass sharedParameter = new DMSharedParameterClass(device, sSharedParameter);
                        dStrobeCandelaRating = DMUtil.atof(sharedParameter.Value);
                    }
                    else
                    {
                        // Looks up the same map that the instance path uses, which is keyed by
                        // InstanceFields codes.
                        dStrobeCandelaRating = GetCandelaFromMap(iStrobeCandelaRating);
                    }
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Mirrors GetStrobeFromFamily but reads instance fields without a type index. For example,
        /// Yes with the code iStrobe_75 gives 75, and No gives 0 with a return value of true, which
        /// blocks the family fallback.
        /// </summary>
        private bool GetStrobeFromInstance(out double dStrobeCandelaRating)
        {
            dStrobeCandelaRating = 0;

            int iStrobe = InfoDevice.GetInt(InstanceFields.iStrobe);
            if (iStrobe == InstanceFields.Values.iNo || iStrobe == InstanceFields.Values.iYes)
            {
                if (iStrobe == InstanceFields.Values.iYes)
                {
                    int iStrobeCandelaRating = InfoDevice.GetInt(InstanceFields.iStrobeCandelaRating);
                    if (iStrobeCandelaRating == InstanceFields.Values.iCustom)
                    {
                        dStrobeCandelaRating = InfoDevice.GetDouble(InstanceFields.dStrobeCandelaRating);
                    }
                    else if (iStrobeCandelaRating == InstanceFields.Values.iUseSharedParameter)
                    {
                        string sSharedParameter = InfoDevice.GetString(InstanceFields.sStrobeCandelaRating_SharedParameter);
                        DMSharedParameterClass sharedParameter = new DMSharedParameterClass(device, sSharedParameter);
                        dStrobeCandelaRating = DMUtil.atof(sharedParameter.Value);
                    }
                    else
                    {
                        dStrobeCandelaRating = GetCandelaFromMap(iStrobeCandelaRating);
                    }
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Translates each candela selection code into its candela value; unlisted codes resolve to
        /// 0 through GetCandelaFromMap.
        /// </summary>
        private static readonly Dictionary<int, double> _strobeCandelaMap = new Dictionary<int, double>
{
            { InstanceFields.Values.iStrobe_15, 15 },
            { InstanceFields.Values.iStrobe_30, 30 },
            { InstanceFields.Values.iStrobe_60, 60 },
            { InstanceFields.Values.iStrobe_75, 75 },
            { InstanceFields.Values.iStrobe_95, 95 },
            { InstanceFields.Values.iStrobe_110, 110 },
            { InstanceFields.Values.iStrobe_115, 115 },
            { InstanceFields.Values.iStrobe_135, 135 },
            { InstanceFields.Values.iStrobe_150, 150 },
            { InstanceFields.Values.iStrobe_177, 177 },
            { InstanceFields.Values.iStrobe_185, 185 }
        };

        #endregion      

        #region Speaker Power
        private static double GetSpeakerWattageFromMap(int iSpeakerWattage)
        {
            if (_speakerWattageMap.TryGetValue(iSpeakerWattage, out var value))
            {
                return value;
            }
            else
                return 0;
        }

        /// <summary>
        /// Delegates to the static resolver, which lets callers without a Device object resolve
        /// wattage from the same info records.
        /// </summary>
        private double GetSpeakerPower()
        {
            return ResolveSpeakerPower(device, InfoDevice, InfoFamily, IxFamilyType);
        }

        /// <summary>
        /// Precedence matches the strobe logic: an explicit instance No or Yes decides the result,
        /// then an explicit family No or Yes, otherwise 0.
        /// </summary>
        public static double ResolveSpeakerPower(FamilyInstance device, DMElementInfo infoDevice, DMElementInfo infoFamily, int ixFamilyType)
        {

            if (TryGetSpeakerWattageFromInstance(device, infoDevice, out var dSpeakerWattage))
            {
                return dSpeakerWattage;
            }

            if (TryGetSpeakerWattageFromFamily(device, infoFamily, ixFamilyType, out dSpeakerWattage))
            {
                return dSpeakerWattage;
            }

            return 0.0;
        }

        private static bool TryGetSpeakerWattageFromInstance(FamilyInstance device, DMElementInfo infoDevice, out double dSpeakerWattage)
        {
            dSpeakerWattage = 0;

            // A missing info record returns false, so resolution falls through to the family path
            // or to 0 instead of throwing.
            if (infoDevice == null)
                return false;

            int iSpeaker = infoDevice.GetInt(InstanceFields.iSpeaker);
            // Only explicit No or Yes settle the question here; any other value returns false so
            // the family type can decide.
            if (iSpeaker == InstanceFields.Values.iNo || iSpeaker == InstanceFields.Values.iYes)
            {
                if (iSpeaker == InstanceFields.Values.iYes)
                {
                    int iSpeakerWattage = infoDevice.GetInt(InstanceFields.iSpeakerWattage);
                    if (iSpeakerWattage == InstanceFields.Values.iCustom)
                    {
                        dSpeakerWattage = infoDevice.GetDouble(InstanceFields.dSpeakerWattage);
                    }
                    else if (iSpeakerWattage == InstanceFields.Values.iUseSharedParameter)
                    {
                        string sSharedParameter = infoDevice.GetString(InstanceFields.sSpeakerWattage_SharedParameter);
                        DMSharedParameterClass sharedParameter = new DMSharedParameterClass(device, sSharedParameter);
                        dSpeakerWattage = DMUtil.atof(sharedParameter.Value);
                    }
                    else
                    {
                        dSpeakerWattage = GetSpeakerWattageFromMap(iSpeakerWattage);
                    }
                }
                return true;
            }
            return false;
        }

        private static bool TryGetSpeakerWattageFromFamily(FamilyInstance device, DMElementInfo infoFamily, int ixFamilyType, out double dSpeakerWattage)
        {
            dSpeakerWattage = 0;

            // A missing family record also returns false, which makes ResolveSpeakerPower return
            // 0.
            if (infoFamily == null)
                return false;

            int iFamilySpeaker = infoFamily.GetInt(ixFamilyType, FamilyFields.iSpeaker);
            if (iFamilySpeaker == FamilyFields.Values.iNo || iFamilySpeaker == FamilyFields.Values.iYes)
            {
                if (iFamilySpeaker == FamilyFields.Values.iYes)
                {
                    int iSpeakerWattage = infoFamily.GetInt(ixFamilyType, FamilyFields.iSpeakerWattage);
                    if (iSpeakerWattage == FamilyFields.Values.iCustom)
                    {
                        dSpeakerWattage = infoFamily.GetDouble(ixFamilyType, FamilyFields.dSpeakerWattage);
                    }
                    else if (iSpeakerWattage == FamilyFields.Values.iUseSharedParameter)
                    {
                        string sSharedParameter = infoFamily.GetString(ixFamilyType, FamilyFields.sSpeakerWattage_SharedParameter);
                        DMSharedParameterClass sharedParameter = new DMSharedParameterClass(device, sSharedParameter);
                        dSpeakerWattage = DMUtil.atof(sharedParameter.Value);
                    }
                    else
                    {
                        dSpeakerWattage = Device.GetSpeakerWattageFromMap(iSpeakerWattage);
                    }
                }
                return true;
            }
            return false;
        }



        /// <summary>
        /// Reads the speaker fields, despite the local names, with the same rule as HasStrobe: the
        /// instance decides on No or Yes, and otherwise only a family No gives false.
        /// </summary>
        private bool HasSpeaker()
        {
            int iStrobe = InfoDevice.GetInt(InstanceFields.iSpeaker);
            if (iStrobe == InstanceFields.Values.iNo)
                return false;
            if (iStrobe == InstanceFields.Values.iYes)
                return true;
            int iFamilyStrobe = InfoFamily.GetInt(IxFamilyType, FamilyFields.iSpeaker);
            if (iFamilyStrobe == FamilyFields.Values.iNo)
                return false;
            return true;
        }


        /// <summary>
        /// Maps speaker wattage codes to watts; unknown codes give 0 through
        /// GetSpeakerWattageFromMap.
        /// </summary>
        private static readonly Dictionary<int, double> _speakerWattageMap = new Dictionary<int, double>
        {
            { InstanceFields.Values.iSpeaker_eighthW, .125 },
            { InstanceFields.Values.iSpeaker_quarterW, .25 },
            { InstanceFields.Values.iSpeaker_halfW, .5 },
            { InstanceFields.Values.iSpeaker_1W, 1 },
            { InstanceFields.Values.iSpeaker_2W, 2 }
        };
        #endregion  

        public double _dSpeakerPower
        {
            get => Math.Abs(m_dSpeakerPower);
            private set => m_dSpeakerPower = value;
        }

        /// <summary>
        /// The exact equality tests hold because 0.125, 0.25 and 0.5 are exact binary fractions
        /// taken straight from the map. Other values use two decimals, so 1 becomes "1.00W" and 2
        /// becomes "2.00W".
        /// </summary>
        private string _sSpeakerPower
        {
            get
            {
                if (_dSpeakerPower == .125)
                    return "1/8W";
                if (_dSpeakerPower == .25)
                    return "1/4W";
                if (_dSpeakerPower == .5)
                    return "1/2W";
                return _dSpeakerPower.ToString("F2") + "W";
            }
        
        }

        #region Getters

        /// <summary>
        /// Lazily loads the family info if the constructor's value is null; it stays null when
        /// there is no device.
        /// </summary>
        public DMElementInfo InfoFamily
        {
            get
            {
                if (_infoFamily == null && device != null)
                {
                    _infoFamily = ElementInfo.GetFamilyInfo(device.Symbol.Family);
                }
                return _infoFamily;
            }
        }
        public DMElementInfo InfoDevice
        {
            get
            {
                if (_infoDevice == null && device != null)
                {
                    _infoDevice = ElementInfo.GetFamilyInstanceInfo(device);
                }
                return _infoDevice;
            }
        }
        /// <summary>
        /// Resolves the type's index by looking up the symbol's type name in the family info.
        /// Assigning -1 forces a fresh lookup on the next read.
        /// </summary>
        public int IxFamilyType
        {
            get
            {
                if (_ixFamilyType == -1)
                {
                    _ixFamilyType = InfoFamily.GetInt(ElementInfo.DMFamily.TypeName(device.Symbol.Name));
                }
                return _ixFamilyType;
            }
            set
            {
                _ixFamilyType = value;
            }
        }

        public double dAlarmLoad
        {
            get => Math.Abs(_dAlarmLoad);
            private set => _dAlarmLoad = value;
        }

        public double dStandbyLoad
        {
            get => Math.Abs(_dStandbyLoad);
            private set => _dStandbyLoad = value;
        }
        #endregion

        #region Set Info

        /// <summary>
        /// The caller must pass a started transaction. It is committed so the Device can be built
        /// outside it, then restarted under the name "Set Device Info", and it is left open for the
        /// caller to commit.
        /// </summary>
        public static void SetDeviceInfo(FamilyInstance device, Transaction t)
        {
            t.Commit();
            Device deviceObj = new Device(device);
            t.Start("Set Device Info");
            SetDeviceInfoHelper(deviceObj);
            
        }

        /// <summary>
        /// Returns without writing if the element has no document.
        /// </summary>
        public static void SetDeviceInfo(FamilyInstance device)
        {
            var doc = device.Document;
            if (doc == null) return;

            using var t = new Transaction(doc, "Set Device Info");

            // Commits only when StartIfModifiable reported starting this transaction. In the batch
            // overload an outer transaction is already open, and the writes are left to it.
            bool wasStarted = t.StartIfModifiable(doc);

            Device deviceObj = new Device(device);
            SetDeviceInfoHelper(deviceObj);

            if (wasStarted)
            {
                t.CommitIfStarted(doc, true);
            }
        }

        /// <summary>
        /// Loads and strobe rating are written as stored values, while speaker power is first
        /// converted from watts to Revit internal units. The element is then stamped as modified.
        /// </summary>
        private static void SetDeviceInfoHelper(Device deviceObj)
        {
            DMUtil.SetParam(deviceObj.device, DMP.SYVAREN_AlarmLoad, deviceObj.dAlarmLoad);
            DMUtil.SetParam(deviceObj.device, DMP.SYVAREN_StandbyLoad, deviceObj.dStandbyLoad);
            double dSpeakerPower = UnitUtils.ConvertToInternalUnits(deviceObj._dSpeakerPower, UnitTypeId.Watts);
            DMUtil.SetParam(deviceObj.device, DMP.SYVAREN_SpeakerPower, dSpeakerPower);
            DMUtil.SetParam(deviceObj.device, DMP.SYVAREN_StrobeOutputRating, deviceObj._dStrobeCandelaRating);
            deviceObj.device.SetModifiedTimeStamp();
        }

        /// <summary>
        /// A null or empty input returns an empty list without opening a transaction.
        /// </summary>
        public static List<ElementId> SetDeviceInfo(Document doc, IEnumerable<FamilyInstance> devices)
        {
            if (doc == null || devices == null || devices.Count() == 0) return new List<ElementId>();

            List<ElementId> problems = new List<ElementId>();

            // The cache scopes are opened outside the transaction and disposed after it commits,
            // so lookups made during every device update share them.
            using (var c = new DistributionEquipment.Caches(true))
            {
                using (new ElementInfo.FamilyInfoCache())
                {
                    using (var t = new Transaction(doc, "Set Device Info"))
                    {
                        t.Start();
                        foreach (var device in devices)
                        {
                            // A failure on one device records its ID and moves on, so the
                            // remaining devices are still written and the single commit still
                            // happens.
                            try
                            {
                                SetDeviceInfo(device);
                            }
                            catch
                            {
                                problems.Add(device.Id);
                            }
                        }
                        t.Commit();
                    }
                }
                
            }
            // Holds the IDs of the devices whose update threw; an empty list means every device
            // was written.
            return problems;
        }

        public static void SetDeviceInfoOnCircuit(Autodesk.Revit.DB.Electrical.ElectricalSystem es)
        {
            if (es == null) return;
            Document doc = es.Document;
            if (doc == null) return;

            // Only family instances among the circuit's elements are updated, each through its own
            // SetDeviceInfo call; other elements are skipped.
            foreach (var el in Circuit.ElectricalSystem_Elements(es))
            {
                if (el is FamilyInstance device)
                {
                    SetDeviceInfo(device);
                }
            }
        }
        #endregion

        public static void SetDeviceSpeakerPower()
        {

        }

        #region Load Calculation
        /// <summary>
        /// This function calculates the load of the passed in device
        /// </summary>
        /// <param name="fi"></param>
        /// <returns></returns>
        public static double GetLoad(FamilyInstance fi)
        {
            // Thin wrapper over GetConnectorInfo that discards the motor flag.
            double load = 0;
            bool motorLoad = false;
            GetConnectorInfo(fi, fi.Document, out load, out motorLoad);
            return load;
        }
        /// <summary>
        /// This function calculates the load of the passed in device and if it has a motor
        /// </summary>
        /// <param name="fi"></param>
        /// <param name="doc"></param>
        /// <param name="dLoad"></param>
        /// <param name="bMotorLoad"></param>
        public static void GetConnectorInfo(FamilyInstance fi, Document doc, out double dLoad, out bool bMotorLoad)
        {
            dLoad = 0;
            bMotorLoad = false;

            // Connectors with zero or negative load add nothing. Motor connectors still add their
            // load to dLoad; they only set the flag as well.
            foreach (Connector cnntr in fi.MEPModel.ConnectorManager.Connectors)
            {
                double load = GetConnectorLoad(cnntr);
                if (load > 0)
                {
                    dLoad += load;
                    // The wire configuration value is available only when the connector comes from
                    // a family, so other connectors never set the motor flag.
                    if (cnntr.GetMEPConnectorInfo() is MEPFamilyConnectorInfo mefci) //Will only work if connector is from family instance
                    {
                        var param = mefci.GetConnectorParameterValue(new ElementId(BuiltInParameter.CONNECTOR_WIRE_CONFIGURATION));
                        if (param is IntegerParameterValue ePV)
                        {
                            // For example, loaded connectors of 180 and 360 where the second has
                            // wire configuration 1 give dLoad 540 and bMotorLoad true.
                            if (ePV.Value != 0)
                            {
                                bMotorLoad = true;
                                //motor load amps are added when electrical system information is set for load code
                                continue; //next cnntr
                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// This function gets the load of a device that has a motor on a circuit
        /// </summary>
        /// <param name="fi"></param>
        /// <param name="es"></param>
        /// <returns></returns>
        public static double GetMotorLoadOnDevice(FamilyInstance fi, ElectricalSystem es) //Es MUST correspond to the comment in GetMotorLoadOnCircuit
        {
            // Returns 0 when the instance has no MEP model.
            double load = 0;
            if (fi.MEPModel != null)
            {
                //Getting electrical systems the device is connected to
                foreach (ElectricalSystem mes in fi.MEPModel.GetElectricalSystems())
                {
                    // With a null es every system the device belongs to is scanned; otherwise only
                    // the system whose Id matches es.
                    if (es != null && mes.Id != es.Id)
                        continue;
                    //Getting connectors on electrical system
                    foreach (Connector cnntr in mes.ConnectorManager.Connectors)
                    {
                        // Follows each system connector's references back to connectors owned by
                        // this device, so only the device side of the connection is measured.
                        foreach (Connector cnntrOnDevice in cnntr.AllRefs)
                        {
                            //Getting the connectors on a device that are connected to the electrical system
                            if (cnntrOnDevice.Owner.Id == fi.Id)
                            {
                                //We now have access to the connector object from the device

                                double cnntrLoad = GetConnectorLoad(cnntrOnDevice);
                                if (cnntrLoad > 0)
                                {
                                    if (cnntrOnDevice.GetMEPConnectorInfo() is MEPFamilyConnectorInfo mefci)
                                    {
                                        var param = mefci.GetConnectorParameterValue(new ElementId(BuiltInParameter.CONNECTOR_WIRE_CONFIGURATION));
                                        if (param is IntegerParameterValue ePV)
                                        {
                                            if (ePV.Value != 0)
                                            {
                                                //This should be the same as the connector in GetInstanceConnectorLoad
                                                load += cnntrLoad;
                                                // The break ends only the loop over cnntr.AllRefs,
                                                // so scanning continues with the system's next
                                                // connector and may add loads from other motor
                                                // connectors on it.
                                                break; //next mes
                                            }
                                        }
                                    }
                                }
                            }//end of if
                        }//each cnntrOnDevice
                    }//each cnntr
                }//each es
            }
            return load;

        }
        #endregion
    }
}
