/*
 * Serves the TenetSDK callbacks from parking-guidance controller boards: it records each
 * controller's ip by mac, turns each 40-byte sensor report into per-sensor database writes and
 * reporter slide updates, and sends reserved-sensor masks back to controllers. The explicit
 * TenetCallback members forward to three delegate fields, which Play points at the real handlers
 * and Stop at stubs, so license verification switches behaviour in place. A static trackDic,
 * shared by all instances, holds the last accepted report per controller mac; it filters repeated
 * reports, supplies previous states for change detection and backs USS_State. The map path and
 * endpoint are read from Config.agentConfig once, at construction.
 */
using PGS325CL;
using PGS325CL.Provider;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Timers;
using TenetSDK;

namespace PGS325Agent.SVC_CODE
{
    public class PGSServerHandler : TenetCallback
    {
        /* ---- Real handle for TenetCallback  ------------------------ */
        string TenetCallback.GetNetParam(string ip, string mac, int deviceType, short deviceID)
        {
            // Each interface member calls through its delegate field, so whichever of Play or Stop
            // ran last decides what the SDK gets back.
            return OnGetNetParam(ip, mac, deviceType, deviceID);
        }
        bool TenetCallback.UltraReport(string ip, string mac, byte[] states)
        {
            return OnUltraReport(ip, mac, states);
        }
        byte[] TenetCallback.GetLotNums(string ip, string mac, byte[] states)
        {
            return OnGetLotNums(ip, mac, states);
        }

        /* ---- Signal to Config ------------------------------------- */
        public static Action<string> OnStateChanged = null;

        /* ---- delegate to dynamically assign callback handle -------- */
        private Func<String, String, Int32, Int16, String> OnGetNetParam;
        private Func<String, String, byte[], Boolean> OnUltraReport;
        private Func<String, String, byte[], byte[]> OnGetLotNums;

        /// <summary>
        /// Keyed by controller mac; each value is the last accepted report as "hexstates mac ip",
        /// written by Hdlr_OnUltraReport.
        /// </summary>
        private static ConcurrentDictionary<string, string> trackDic = new ConcurrentDictionary<string, string>();
        /// <summary>
        /// Multiplier for the delay of deferred controller writes in Hdlr_OnGetNetParam; it runs
        /// from 1 to 100 and then wraps.
        /// </summary>
        private static int counter = 1;

        public string USS_State
        {
            get
            {
                // Joins every tracked report with '|', e.g. two controllers give "A mac1 ip1|B
                // mac2 ip2"; the order follows ConcurrentDictionary enumeration, which is not
                // defined, and the result is empty before any report is accepted.
                string delimiter = "";
                string ret = "";
                foreach(string x in trackDic.Values)
                {
                    ret += delimiter + x;
                    delimiter = "|";
                }
                return ret;
            }
        }

        public int segment = 1;
        public List<ControllerNode> nodeList = new List<ControllerNode>();
        public List<SensorNode> ultraList = new List<SensorNode>();
        public List<ScreenNode> screenList = new List<ScreenNode>();
        public Reporter reporter = new Reporter();

        public PostoMotor postoMotor = new PostoMotor();

        /* ----------------------------------------------------------------------------------- */
        public PGSServerHandler()
        {
            // Order matters: postoMotor is initialized from the map file before the reporter is
            // handed it, and stored states are applied before the handlers go live through Play.
            reporter.Load();
            postoMotor.Init(Config.agentConfig.MapFilePath, Config.agentConfig.PosotEndPoint);
            reporter.UsePostoMotor(postoMotor);
            reporter.ApplyDBStates();
            Play();
            // From here on, each license verification result switches between Play and Stop.
            PGSLicense.OnVerify += OnLicenseVerify;
        }

        private void OnLicenseVerify(bool isActive)
        {
            if (isActive)
            {
                Play();
            }
            else
            {
                Stop();
            }
        }

        public void Play()
        {
            OnGetNetParam = Hdlr_OnGetNetParam;
            OnUltraReport = Hdlr_OnUltraReport;
            OnGetLotNums = Hdlr_OnGetLotNums;
        }

        public void Stop()
        {
            // Stubs while unlicensed: net params answer an empty string, reports are refused with
            // false and lot numbers give null, with nothing read or written.
            OnGetNetParam = (ip, mac, deviceType, deviceID) => { return ""; };
            OnUltraReport = (ip, mac, states) => { return false; };
            OnGetLotNums = (ip, mac, states) => { return null; };
        }

        /* ------------------------------------------------------------------------------------- 
         * responsed to node (switch-on/ip newly assigned by DHCP, or by agent on the same sub-network)
         * all the nodes and their ultrasonics equip should be initialized and registered at this moment */
        private string Hdlr_OnGetNetParam(string ip, string mac, int deviceType, short deviceID)
        {
            // Keeps deferred writes within 100 steps: a counter of 100 is used and becomes 101,
            // and the next call resets it to 1.
            if (counter > 100)
            {
                counter = 1;
            }
            SQLiteControllerProvider prov = new SQLiteControllerProvider();

            ControllerNode node = prov.GetDeviceByMAC(mac);
            if (node != null)
            {//mac address already exist in database, check if ip changed
                // The stored ip is trimmed of spaces before comparing; when it matches, nothing is
                // written.
                if (!ip.Equals(node.ip.Trim(new char[] { ' ' })))
                {
                    SimpleLog.Log(string.Format("GetNetParam1: ip:{0} mac:{1} deviceType:{2} deviceID:{3}, counter:{4}", ip, mac, deviceType, deviceID, counter));
                    node.ip = ip;
                    // The write is deferred through Timeout.Set by 1000 × counter and the counter
                    // advances, so a burst of controllers, e.g. three calls with counter 1, 2 and
                    // 3, has its writes spread at 1000, 2000 and 3000. Each callback makes its own
                    // provider.
                    Timeout.Set(1000 * (counter++), param =>
                    {
                        new SQLiteControllerProvider().AddOrUpdateDevice((ControllerNode)param, BizObject.CurrentUser);
                        return 0;
                    }, node);
                }
            }
            else
            {//new mac address encountered ?
                SimpleLog.Log(string.Format("GetNetParam2: ip:{0} mac:{1} deviceType:{2} deviceID:{3}, counter:{4}", ip, mac, deviceType, deviceID, counter));
                // A new ControllerNode starts with scan_ultrasonic 1, so its first processed
                // report may register sensors.
                node = new ControllerNode(ip, mac, deviceID);
                Timeout.Set(1000 * (counter++), param =>
                {
                    new SQLiteControllerProvider().AddOrUpdateDevice((ControllerNode)param, BizObject.CurrentUser);
                    return 0;
                }, node);
            }

            /* route back to Node for setup IP  or return the same IP to confirm the IP is agreed */
            return ip;
        }

        /// <summary>
        /// Returns true when the report came from a known controller and was processed, false for
        /// short, repeated or unknown-controller reports. It compares the report with the previous
        /// one for that mac, or with stored states on the first report since start, and only
        /// touches sensors whose bits changed.
        /// </summary>
        private bool Hdlr_OnUltraReport(string ip, string mac, byte[] states)
        {
            var curReport = "";
            SQLiteControllerProvider prov = new SQLiteControllerProvider();
            SQLiteSensorProvider sensorProv = new SQLiteSensorProvider();
            string curStates;
            int[] prevOnlines;
            int[] prevStatuses;
            string prevStates = "";
            string old = null;
            bool doInitial = false;

            // Needs at least 40 bytes, 20 online bytes then 20 state bytes; any extra bytes are
            // left out by the Take calls below.
            if (states == null || states.Length < 40)
            {
                SimpleLog.Log(string.Format("UltraReport: ip:{0} mac:{1} incomplete states length:{2}", ip, mac, states == null ? 0 : states.Length));
                return false;
            }

            curStates = Utils.byte2HexString(states);
            SimpleLog.Log(string.Format("UltraReport: ip:{0} mac:{1} states:{2} ", ip, mac, curStates));

            // The key includes mac and ip as well as states, so a controller that changes address
            // with unchanged states is still processed.
            curReport = curStates + " " + mac + " " + ip;

            if (trackDic.TryGetValue(mac, out old))
            {
                if (old.Equals(curReport))
                {
                    return false; // same USS status, ignore it ! 
                }
                else
                {
                    // The hex states are the part of the stored report before its first space.
                    prevStates = old.Substring(0, old.IndexOf(' '));
                }
            }
            else
            {// Cold boot, read status stored in database
                try
                {
                    // doInitial marks the first report for this mac since start; reporter slides
                    // are then updated once per changed sensor after the branches below. If the
                    // database read throws, the error is logged and prevStates stays empty.
                    doInitial = true;
                    prevStates = Utils.byte2HexString(sensorProv.GetRecentStatesByControllerMac(mac));
                    SimpleLog.Log(string.Format("prevStates: ip:{0} mac:{1} states:{2}", ip, mac, prevStates));
                }
                catch (Exception e)
                {
                    SimpleLog.Log(string.Format("UltraReport: prevStatesError:{0} ", e.Message));
                }
            }

            // Previous online flags come from bytes 0–19 and previous states from bytes 20–39, the
            // same layout as the new report.
            byte[] pStates = Utils.hexString2Byte(prevStates);
            prevOnlines = Utils.getValueByBit(pStates.Take(20).ToArray());
            prevStatuses = Utils.getValueByBit(pStates.Skip(20).Take(20).ToArray());

            // Stored before any database work, so a later identical report is ignored whatever
            // happens below.
            trackDic[mac] = curReport;

            if (OnStateChanged != null)
            {
                // The sensors indicated by report were physical occupied or available, decide file-based color on GUI
                Timer timer = new Timer(25);
                // The 25 timer fires once: it stops and disposes itself, then runs the handler on
                // the thread pool with exceptions logged, so a GUI handler can neither block nor
                // break report processing. The handler receives curReport.
                timer.Elapsed += (object source, ElapsedEventArgs e) =>
                {
                    timer.Stop();
                    timer.Close();
                    timer = null;
                    Task.Run(() =>
                    {
                        try
                        {
                            OnStateChanged(curReport);
                        }
                        catch (Exception ex)
                        {
                            SimpleLog.Log(ex);
                        }
                    });
                };
                timer.Start();
            }
            
            /* A node reports 20 bytes of online flags followed by 20 bytes of states, one bit per ultrasonic sensor */
            ControllerNode node = prov.GetDeviceByMAC(mac);
            // A report from an unknown controller returns false here, though it has already been
            // tracked and signalled above.
            if (node != null && node.mac.Equals(mac))
            {
                int[] onlines = Utils.getValueByBit(states.Take(20).ToArray());
                int[] statuses = Utils.getValueByBit(states.Skip(20).Take(20).ToArray());

                /* forks to resolve change between new report VS. past states */
                for (int i = 0; i < (32 * 5); i++)
                {
                    if (onlines[i] != prevOnlines[i] || statuses[i] != prevStatuses[i])
                    {//32 sensors per line, line numbers start at 1, codes at 0

                        var lineNo = (i/32)+1;
                        var code = (i%32) ;
                        var sensor = sensorProv.GetSensorByMacAndCode(mac, lineNo, code);
                        if (sensor != null)
                        {
                            // The stored sensor is compared as well, so a bit that differs from
                            // the previous report but already matches the database causes no
                            // write.
                            if (sensor.online != onlines[i] || sensor.state != statuses[i])
                            {//Online/State changed ==> update the database
                                sensor.online = onlines[i];
                                sensor.state = statuses[i];
                                sensorProv.AddOrUpdateSensor(sensor, BizObject.CurrentUser);
                                sensorProv.SetOnlineUltrasonic(sensor, BizObject.CurrentUser);
                                // Skipped on the first report since start, where the reporter is
                                // updated once after these branches instead.
                                if (!doInitial)
                                {
                                    //Mapping sensor state with glass' physical location.
                                    reporter.UpdateSlides(sensor);
                                }
                            }
                        }

                        // Only an unknown sensor that is both online and in state 1 is registered,
                        // and only while the controller is scanning.
                        if (node.scan_ultrasonic == 1 && onlines[i] == 1 && sensor == null && statuses[i] == 1)
                        {//New sensor discovered & node in scanning mode, just gathered identity info.
                            sensor = new SensorNode(mac, lineNo, code, onlines[i], statuses[i]);
                            sensor.online = onlines[i];
                            sensor.state = statuses[i];
                            sensorProv.AddOrUpdateSensor(sensor, BizObject.CurrentUser);
                            sensorProv.SetOnlineUltrasonic(sensor, BizObject.CurrentUser);
                            if (!doInitial)
                            {
                                //Mapping sensor state with glass' physical location.
                                reporter.UpdateSlides(sensor);
                            }
                        }

                        // On the first report since start, each changed sensor that exists or was
                        // just registered is passed to the reporter exactly once here.
                        if (doInitial && sensor != null)
                        {//at WatchDog startup, update status of USS to Reporter
                            reporter.UpdateSlides(sensor);
                        }
                    }
                }// endfor each bit
                // Scanning lasts for one processed report: the flag is cleared and saved
                // afterwards.
                if (node.scan_ultrasonic != 0)
                {
                    node.scan_ultrasonic = 0;
                    prov.AddOrUpdateDevice(node, BizObject.CurrentUser);
                }
                return true;
            }//endif match the problem-node !!
            return false;
        }//end of function


        /// <summary>
        /// Supplies no lot numbers: the SDK gets null on every call.
        /// </summary>
        private byte[] Hdlr_OnGetLotNums(string ip, string mac, byte[] states)
        {
            return null;
        }

        /// <summary>
        /// For every stored controller with this mac, stores ip on it, asks the SDK to set newIP
        /// using its device_id, then saves it.
        /// </summary>
        public void setIPByMac(string ip, string mac, string newIP)
        {
            SQLiteControllerProvider prov = new SQLiteControllerProvider();

            SimpleLog.Log(string.Format("setIPByMac: ip:{0} mac:{1} newIP:{2} ", ip, mac, newIP));

            List<ControllerNode> nodeList = prov.GetAllDevices();
            if (nodeList != null && nodeList.Count > 0)
            {
                for (int i = 0; i < nodeList.Count; i++)
                {
                    if (nodeList[i].mac.Equals(mac))
                    {
                        nodeList[i].ip = ip;
                        TenetSDK.TenetSDK.SetNetParam(newIP, mac, Convert.ToInt16(nodeList[i].device_id));//Fire and forget
                        prov.AddOrUpdateDevice(nodeList[i], BizObject.CurrentUser);
                    }
                }
            }
        }

        /// <summary>
        /// Marks the sensor private, saves it, then resends the whole reserved mask of its
        /// controller; an unknown sensor changes nothing.
        /// </summary>
        public void ReserveUltra(string nodeMAC, int line, int code)
        {
            SimpleLog.Log(string.Format("ReserveUltra: node_mac:{0} line_no:{1} code:{2} ", nodeMAC, line, code));
            SensorNode ultra = findUltra(nodeMAC, line, code);
            if (ultra != null)
            {
                ultra.is_private = 1;
                new SQLiteSensorProvider().AddOrUpdateSensor(ultra, BizObject.CurrentUser);
                SetReservedLot(nodeMAC);
            }
        }

        public void UnReserveUltra(string nodeMAC, int line, int code)
        {
            SimpleLog.Log(string.Format("UnReserveUltra: node_mac:{0} line_no:{1} code:{2} ", nodeMAC, line, code));
            SensorNode ultra = findUltra(nodeMAC, line, code);
            if (ultra != null)
            {
                ultra.is_private = 0;
                new SQLiteSensorProvider().AddOrUpdateSensor(ultra, BizObject.CurrentUser);
                SetReservedLot(nodeMAC);
            }
        }

        /// <summary>
        /// Builds one 32-bit mask per line, with bit code set for each private sensor of this
        /// controller, and sends the five masks in line order to the controller's stored ip.
        /// Nothing is sent for an unknown controller or when no sensors are stored.
        /// </summary>
        public void SetReservedLot(string nodeMAC)
        {
            SQLiteControllerProvider prov = new SQLiteControllerProvider();
            SQLiteSensorProvider sensorProv = new SQLiteSensorProvider();

            ControllerNode node = prov.GetDeviceByMAC(nodeMAC);
            if (node == null)
            {
                return;
            }
            List<SensorNode> itemList = sensorProv.GetAllUltrasonics();
            if (itemList != null && itemList.Count > 0)
            {
                int[] integers = new int[5];
                for (int i = 0; i < itemList.Count; i++)
                {
                    SensorNode item = itemList[i];
                    if (item.node_mac.Equals(node.mac) && item.is_private==1)
                    {
                        integers[item.line_no - 1] += (1 << item.code);//all sensors of this lite bit-wise-or into an int32
                    }
                }

                List<byte> payload = new List<byte>();//total 5 groups of or-ed int-32 should be track
                for (int i = 0; i < 5; i++)
                {
                    Utils.putBytesToList(payload, Utils.int2ByteArray(integers[i]));
                }
                TenetSDK.TenetSDK.SetReservedLot(node.ip, node.mac, Utils.arraylistTobytes(payload));//blend in the state of sensors p.t. USS-CMD
            }
        }

        /// <summary>
        /// Reads all controllers from the database on each call, not the nodeList field, and
        /// returns the first whose stored ip equals ip exactly, or null.
        /// </summary>
        public ControllerNode findNodeByIP(string ip)
        {
            SQLiteControllerProvider prov = new SQLiteControllerProvider();
            List<ControllerNode> nodeList = prov.GetAllDevices();
            if (nodeList != null && nodeList.Count > 0)
            {//find node by ip, to determine this is a new ip or drifted from DHCP lease
                for(int i=0;i < nodeList.Count; i++)
                {
                    if(nodeList[i].ip.Equals(ip))
                    {
                        return nodeList[i];
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Same scan as findNodeByIP, matching on mac.
        /// </summary>
        public ControllerNode findNodeByMac(string mac)
        {
            SQLiteControllerProvider prov = new SQLiteControllerProvider();
            List<ControllerNode> nodeList = prov.GetAllDevices();
            if (nodeList != null && nodeList.Count > 0)
            {//find node by mac
                for (int i = 0; i < nodeList.Count; i++)
                {
                    if (nodeList[i].mac.Equals(mac))
                    {
                        return nodeList[i];
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Scans all stored sensors for the given mac, line and code; null when none matches.
        /// </summary>
        public SensorNode findUltra(string nodeMAC, int line, int code)
        {
            SQLiteSensorProvider prov = new SQLiteSensorProvider();
            List<SensorNode> ultraList = prov.GetAllUltrasonics();
            if (ultraList != null && ultraList.Count > 0)
            {
                for (int i = 0; i < ultraList.Count; i++)
                {
                    if (ultraList[i].node_mac.Equals(nodeMAC) && ultraList[i].line_no == line && ultraList[i].code == code)
                    {
                        return ultraList[i];
                    }
                }
            }
            return null;
        }
        /// <summary>
        /// Returns the first stored screen whose node_mac equals the given value and whose code
        /// matches, or null.
        /// </summary>
        public ScreenNode findScreen(string nodeIP, int code)
        {
            SQLiteScreenProvider prov = new SQLiteScreenProvider();
            List<ScreenNode> screenList = prov.GetAllScreens();
            if (screenList != null && screenList.Count > 0)
            {
                for (int i = 0; i < screenList.Count; i++)
                {
                    if (screenList[i].node_mac.Equals(nodeIP) && screenList[i].code == code)
                    {
                        return screenList[i];
                    }
                }
            }
            return null;
        }
    }
}
