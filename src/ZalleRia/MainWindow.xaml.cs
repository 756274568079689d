using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Xml.Serialization;
using CardMasterUltra;
using CyvoVoSystem;
using HidSharp;
using LiveSourceSample;
using Microsoft.Win32;
using ZalleRia.Properties;
using ZalleRia.Stubs;
using static JalbeMex.UsbNotification;

namespace ZalleRia
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Set from the EnableLogFile setting at start; iDSPLog writes its file only while set.
        /// </summary>
        public static bool EnableLogFile = false;

        /// <summary>
        /// Every UnitID in Inventory; AddUnitWin offers only IDs not in it.
        /// </summary>
        public List<ushort> UnitIDs = new List<ushort>();

        /// <summary>
        /// Set by the Maintenance check box; without it DBControl deletes nothing.
        /// </summary>
        public bool AllowMaint { get; set; }

        private ListenSQL ListenDB = new ListenSQL();
        private HelpStepArch helpSteps = new HelpStepArch();
        private CardSysUltra cardSys;
        private int numAddUnitWindows = 0;
        private const string ThemeFilter = "Theme (*.xml)|*.xml";

        public MainWindow()
        {
            InitializeComponent();
            ListenDB.DBFilePath = Settings.Default.DBPath;
            dbc_Inventory.SetDBFile(Settings.Default.DBPath, "Inventory", this);
            dbc_Maint.SetDBFile(Settings.Default.DBPath, "Maintenance", this);
            GetAllUnitIDsFromDB();
            UpdateCheckOuts();
            LoadHelpSteps();
            ApplyThemeColors();
        }

        /// <summary>
        /// Starts noticing units on USB, announces those already plugged in, and polls the NFC
        /// reader when EnableNFC is set.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            AddUSBAttachHandlers(UnitAttached, UnitDetached, this);
            USBAdded(this, EventArgs.Empty);
            if (Settings.Default.EnableNFC)
            {
                cardSys = new CardSysUltra(NearFieldStatus);
                cardSys.SetupTimer();
            }
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            StopEventWatchers();
            if (cardSys != null)
            {
                cardSys.StopTimer();
            }
        }

        /// <summary>
        /// Finds the UnitID that Inventory holds for a serial number.
        /// </summary>
        private bool FindUnitIDBySerial(string serial, out ushort uID)
        {
            DataTable units = new DataTable();
            ListenDB.FillTableFromQuery("SELECT UnitID, Serial FROM Inventory", units);
            DataRow unit = units.Rows.Cast<DataRow>().FirstOrDefault(row => row["Serial"].ToString() == serial);
            uID = unit == null ? (ushort)0 : Convert.ToUInt16(unit["UnitID"]);
            return unit != null;
        }

        /// <summary>
        /// A unit in Inventory is shown; any other is offered to AddUnitWin, and "AddNewUnit"
        /// puts it into both tables.
        /// </summary>
        private void UnitAttached(USBPortInfo port)
        {
            CyvoVo lRec = new CyvoVo();
            try
            {
                HidDevice device = DeviceList.Local.GetHidDevices(port.VID, port.PID).First(d => d.DevicePath == port.DevicePath);
                lRec._Serial = device.GetSerialNumber();
                lRec._Model = device.GetProductName();
            }
            catch (Exception ex)
            {
                iDSPLog.WriteLine("MainWindow.UnitAttached() could not read the unit's descriptors: " + ex.Message);
                return;
            }

            ushort uID;
            if (FindUnitIDBySerial(lRec._Serial, out uID))
            {
                tblk_Status.Text = "Unit " + uID.ToString() + " attached";
                dbc_Inventory.ShowLatestRecordForUnitID(uID);
                dbc_Maint.FilterUnitID(uID);
                return;
            }

            tblk_Status.Text = "New unit attached, serial " + lRec._Serial;
            AddUnitWin addWin = new AddUnitWin(lRec, 0, "", this, false,
                "The attached unit is not in the inventory.", port, numAddUnitWindows);
            numAddUnitWindows++;
            addWin.ShowDialog();
            numAddUnitWindows--;
            if (addWin.ActionToTake == "AddNewUnit")
            {
                dbc_Inventory.AddRecord(lRec);
                dbc_Maint.AddRecord(lRec);
                GetAllUnitIDsFromDB();
            }
        }

        private void UnitDetached(USBPortInfo port)
        {
            tblk_Status.Text = "Unit detached: " + port.DevicePath;
        }

        /// <summary>
        /// The NFC reader's status goes to the status line. A tag that comes into range is read,
        /// and a serial in Inventory shows that unit.
        /// </summary>
        private void NearFieldStatus(string cardStatus)
        {
            tblk_Status.Text = cardStatus;
            if (cardStatus == "Near Field: Unit Connected")
            {
                string idName = "", idSerial = "";
                int idCount = 0;
                if (cardSys.ReadIDNameFromCard(ref idName, ref idSerial, ref idCount))
                {
                    tblk_Status.Text = "Near Field: " + idName + ", serial " + idSerial + ", count " + idCount.ToString();
                    ushort uID;
                    if (FindUnitIDBySerial(idSerial, out uID))
                    {
                        dbc_Inventory.ShowLatestRecordForUnitID(uID);
                    }
                }
            }
        }

        public void GetAllUnitIDsFromDB()
        {
            DataTable units = new DataTable();
            ListenDB.FillTableFromQuery("SELECT DISTINCT UnitID FROM Inventory", units);
            UnitIDs = units.Rows.Cast<DataRow>().Select(row => Convert.ToUInt16(row["UnitID"])).ToList();
        }

        /// <summary>
        /// True while the port is still among the HID ports in use, matched by DevicePath. Takes
        /// the lock that USBAdded and USBRemoved hold (their type), so the list is not read while
        /// a WMI thread changes it.
        /// </summary>
        public bool IsUnitStillAttached(USBPortInfo port)
        {
            lock (typeof(JalbeMex.UsbNotification))
            {
                return HIDPortsInUse.Any(p => p.DevicePath == port.DevicePath);
            }
        }

        /// <summary>
        /// Called after an Inventory write: the status line tells how many units are out.
        /// </summary>
        public void UpdateCheckOuts()
        {
            int numOut = ListenDB.GetNumRecords("SELECT COUNT(*) FROM Inventory WHERE " + DBTransport.OutRows);
            tblk_Status.Text = numOut.ToString() + " units out for service";
        }

        /// <summary>
        /// Called after a Maintenance write: the Inventory view is read again.
        /// </summary>
        public void UpdateListeners()
        {
            dbc_Inventory.DBGotoPage();
        }

        public void RefreshAllDBViews()
        {
            dbc_Inventory.DBGotoPage();
            dbc_Maint.DBGotoPage();
            GetAllUnitIDsFromDB();
        }

        public void RunBootloader(USBPortInfo port)
        {
            tblk_Status.Text = "A unit entered firmware-update mode: " + port.DevicePath;
        }

        public void RemoveBootloader(USBPortInfo port)
        {
            tblk_Status.Text = "A unit left firmware-update mode: " + port.DevicePath;
        }

        /// <summary>
        /// PreviewUI closes itself in its constructor when its LiveSource has no device. A closed
        /// window has left the application's window list and is not shown.
        /// </summary>
        private void btn_SnapNew_Click(object sender, RoutedEventArgs e)
        {
            EncoderDevice camera = EncoderDevices.FindDevices(EncoderDeviceType.Video).FirstOrDefault();
            PreviewUI preview = new PreviewUI(camera, null, new System.Drawing.Size(320, 240));
            if (Application.Current.Windows.OfType<Window>().Contains(preview))
            {
                preview.Show();
            }
        }

        /// <summary>
        /// Copies a JPEG into ImagePath without its header metadata, and makes it the photo ID.
        /// </summary>
        private void btn_ImportPhotoID_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog dlg = new OpenFileDialog() { Filter = "JPEG (*.jpg;*.jpeg)|*.jpg;*.jpeg" };
            if (dlg.ShowDialog(this) != true)
            {
                return;
            }
            string photoName = Path.GetFileName(dlg.FileName);
            try
            {
                using (FileStream inStream = File.OpenRead(dlg.FileName))
                using (FileStream outStream = File.Create(Settings.Default.ImagePath + photoName))
                {
                    ImageGet.ImageGet.PatchAwayExif(inStream, outStream);
                }
            }
            catch (IOException ex)
            {
                iDSPLog.WriteLine("Import Photo ID failed: " + ex.Message);
                tblk_Status.Text = "Unable to import " + photoName;
                return;
            }
            Settings.Default.PhotoIDImage = photoName;
            Settings.Default.Save();
            ImageGet.ImageGet.TheImage = ImageGet.ImageGet.LoadImage();
        }

        private void btn_LoadTheme_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog dlg = new OpenFileDialog() { InitialDirectory = Settings.Default.ThemesPath, Filter = ThemeFilter };
            ZalleRiaTheme theme = new ZalleRiaTheme();
            if (dlg.ShowDialog(this) == true && theme.Load(ref theme, dlg.FileName))
            {
                Settings.Default.Save();
                ApplyThemeColors();
            }
        }

        private void btn_SaveTheme_Click(object sender, RoutedEventArgs e)
        {
            SaveFileDialog dlg = new SaveFileDialog() { InitialDirectory = Settings.Default.ThemesPath, Filter = ThemeFilter };
            if (dlg.ShowDialog(this) == true)
            {
                new ZalleRiaTheme().Save(dlg.FileName);
            }
        }

        private void ApplyThemeColors()
        {
            Background = new SolidColorBrush(Settings.Default.UIMainBkgColor);
            Foreground = new SolidColorBrush(Settings.Default.UIFontColor);
        }

        /// <summary>
        /// Reads the help steps that HelpStepArch.Save wrote, when there are any.
        /// </summary>
        private void LoadHelpSteps()
        {
            string helpFile = Settings.Default.HelpStepsPath + "\\helpsteps.xml";
            if (File.Exists(helpFile))
            {
                using (StreamReader reader = new StreamReader(helpFile))
                {
                    helpSteps = (HelpStepArch)new XmlSerializer(typeof(HelpStepArch)).Deserialize(reader);
                }
            }
            tb_HelpStep.Text = helpSteps.CurStepStr;
        }

        /// <summary>
        /// Keeps the edited text in the current step, does the step command, and shows the step
        /// that is then current.
        /// </summary>
        private void HelpStepCommand(Action command)
        {
            helpSteps.CurStepStr = tb_HelpStep.Text;
            command();
            tb_HelpStep.Text = helpSteps.CurStepStr;
        }

        private void btn_HelpPrev_Click(object sender, RoutedEventArgs e)
        {
            HelpStepCommand(() => helpSteps.PrevStep());
        }

        private void btn_HelpNext_Click(object sender, RoutedEventArgs e)
        {
            HelpStepCommand(() => helpSteps.NextStep());
        }

        private void btn_HelpAdd_Click(object sender, RoutedEventArgs e)
        {
            HelpStepCommand(helpSteps.AddStep);
        }

        private void btn_HelpDelete_Click(object sender, RoutedEventArgs e)
        {
            HelpStepCommand(helpSteps.DeleteCurStep);
        }

        private void btn_HelpSave_Click(object sender, RoutedEventArgs e)
        {
            HelpStepCommand(helpSteps.Save);
        }
    }
}
