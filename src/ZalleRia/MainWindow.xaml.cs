using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows;
using ZalleRia.Properties;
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

        public MainWindow()
        {
            InitializeComponent();
            ListenDB.DBFilePath = Settings.Default.DBPath;
            dbc_Inventory.SetDBFile(Settings.Default.DBPath, "Inventory", this);
            dbc_Maint.SetDBFile(Settings.Default.DBPath, "Maintenance", this);
            GetAllUnitIDsFromDB();
            UpdateCheckOuts();
        }

        public void GetAllUnitIDsFromDB()
        {
            DataTable units = new DataTable();
            ListenDB.FillTableFromQuery("SELECT DISTINCT UnitID FROM Inventory", units);
            UnitIDs = units.Rows.Cast<DataRow>().Select(row => Convert.ToUInt16(row["UnitID"])).ToList();
        }

        /// <summary>
        /// True while the port is still among the HID ports in use, matched by DevicePath.
        /// </summary>
        public bool IsUnitStillAttached(USBPortInfo port)
        {
            return HIDPortsInUse.Any(p => p.DevicePath == port.DevicePath);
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
    }
}
