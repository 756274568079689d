/*
 * A WPF dialog that either adds a newly attached USB unit to inventory or resolves a conflict
 * between that unit and a database record, chosen by the conflict flag passed to the constructor.
 * The constructor stores the record, database values and parent window, binds the window to itself
 * and starts a one-second timer that closes the dialog once the parent reports the unit detached.
 * Button handlers set ActionToTake for the caller to read after the window closes, and
 * Window_Closing turns an empty action into "Cancel". Unit IDs stay within 1 to 999 and skip any
 * ID already in the parent's UnitIDs.
 */
using CyvoVoSystem;
using static JalbeMex.UsbNotification;
using System;
using System.ComponentModel;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace ZalleRia
{
    /// <summary>
    /// Interaction logic for AddUnitWin.xaml
    /// </summary>
    public partial class AddUnitWin : Window, INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// All fields are assigned before InitializeComponent and DataContext, so bound getters
        /// such as Serial and UnitID find lRecord and parentWin already set when bindings first
        /// read them.
        /// </summary>
        public AddUnitWin(CyvoVoSystem.CyvoVo lRec, ushort DBID, string DBSerial, 
            MainWindow pWin, bool conflictExists, string prompt, USBPortInfo ComID, int numWindows)
        {
            numAddUnitWindows = numWindows;
            USBComID = ComID;
            _DBUnitID = DBID;
            _DBSerial = DBSerial;
            _prompt = prompt;
            lRecord = lRec;
            _ConflictExists = conflictExists;
            parentWin = pWin;

            InitializeComponent();
            this.DataContext = this;

            SetupTimer();
        }

        private void SetupTimer()
        {
            dispatcherTimer = new DispatcherTimer();

            dispatcherTimer.Tick += new EventHandler(dispatcherTimer_Tick);
            // One-second polling interval; the detach check in dispatcherTimer_Tick runs once per
            // tick.
            dispatcherTimer.Interval = new TimeSpan(0, 0, 1);
            dispatcherTimer.Start();
        }

        private void dispatcherTimer_Tick(object sender, EventArgs e)
        {
            // Closing here with an empty action means Window_Closing records "Cancel", so a unit
            // pulled mid-dialog is reported as a cancel.
            if(parentWin.IsUnitStillAttached(USBComID) == false)
            {
                ActionToTake = "";
                this.Close();
            }
            
        }

        MainWindow parentWin = null;
        /// <summary>
        /// Set to "Cancel", "ConvertUnit", "ConvertDB" or "AddNewUnit" by the buttons; an empty
        /// value at close becomes "Cancel".
        /// </summary>
        public string ActionToTake = "";
        private bool _ConflictExists = false;

        ushort _DBUnitID = 0;
        string _DBSerial = "";

        CyvoVoSystem.CyvoVo lRecord;

        string _prompt = "";
        JalbeMex.UsbNotification.USBPortInfo USBComID;
        DispatcherTimer dispatcherTimer;

        /// <summary>
        /// Count of dialogs already open, used in Window_Loaded to cascade this one so stacked
        /// dialogs don't sit exactly on top of each other.
        /// </summary>
        int numAddUnitWindows = 0;

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            Window win = Application.Current.MainWindow;

            this.WindowStartupLocation = System.Windows.WindowStartupLocation.Manual;
            // Centers over the main window using its Width against this dialog's ActualWidth; e.g.
            // main Left 100, Width 800, dialog 400 wide gives Left 300.
            this.Left = win.Left + (win.Width - this.ActualWidth) / 2;
            this.Top = win.Top + (win.Height - this.ActualHeight) / 2;

            // The top is clamped to 10 before the cascade offset, so with numAddUnitWindows 2 the
            // result is shifted a further 40 in each direction.
            if(this.Top < 10.0)
            {
                this.Top = 10;
            }
            this.Left += (numAddUnitWindows * 20);
            this.Top += (numAddUnitWindows * 20);
        }

        private void PropertyHasChanged(string PropertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(PropertyName));
            }
        }

        #region Page Property Wrappers

        /// <summary>
        /// Header text, ShowAddNewUnit and ShowConflict all derive from _ConflictExists, so exactly
        /// one of the two panels is visible.
        /// </summary>
        public string ResolveHeaderName
        {
            get
            {
                if(_ConflictExists == true)
                    return "Resolve Conflict";

                return "Add New Unit to Inventory";
            }
        }
        public Visibility ShowAddNewUnit
        {
            get
            {
                if (_ConflictExists == false)
                    return Visibility.Visible;

                return Visibility.Collapsed;
            }
        }

        public Visibility ShowConflict
        {
            get
            {
                if (_ConflictExists == false)
                    return Visibility.Collapsed;

                return Visibility.Visible;
            }
        }

        public ushort DBUnitID
        {
            get
            {
                return _DBUnitID;
            }
            set
            {
                _DBUnitID = value;
                PropertyHasChanged("DBUnitID");
            }
        }

        public string DBSerial
        {
            get
            {
                return _DBSerial;
            }
            set
            {
                _DBSerial = value;
                PropertyHasChanged("DBSerial");
            }
        }

        public string Prompt
        {
            get
            {
                return _prompt;
            }
            set
            {
                _prompt = value;
                PropertyHasChanged("Prompt");
            }
        }
        /// <summary>
        /// Serial and UnitID read and write fields on lRecord instead of keeping their own backing
        /// fields.
        /// </summary>
        public string Serial
        {
            get
            {
                return lRecord._Serial;
            }
            set
            {
                lRecord._Serial = value;
                PropertyHasChanged("Serial");
            }
        }
        public ushort UnitID
        {
            get
            {
                return lRecord._UnitID;
            }
            set
            {
                // Zero and IDs already used by the parent are silently rejected, but UnitID is
                // still notified so the bound control re-reads and shows the kept value; e.g.
                // typing a taken ID 5 reverts the display to the previous ID.
                if(value != 0)
                    if(parentWin.UnitIDs.Contains(value) == false)
                    {
                        lRecord._UnitID = value;
                    }
                
                PropertyHasChanged("UnitID");
                // BtnOpacity is computed from UnitID, so it must be notified whenever UnitID may
                // have changed.
                PropertyHasChanged("BtnOpacity");
            }

        }

        public double BtnOpacity
        {
            get
            {
                // Dims the buttons while no ID is chosen; ConvertDB and AddUnit also ignore clicks
                // at UnitID 0.
                if (UnitID != 0)
                    return 1.0;
                return 0.2;
            }
        }
        #endregion

        #region Button Clicks
        private void btn_Cancel_Click(object sender, RoutedEventArgs e)
        {
            ActionToTake = "Cancel";
            this.Close();
        }

        private void btn_ConvertUnit_Click(object sender, RoutedEventArgs e)
        {
            // The action is recorded only if the unit is still attached; otherwise closing leaves
            // it empty and it becomes "Cancel". No UnitID is required for this choice.
            if(parentWin.IsUnitStillAttached(USBComID))
                ActionToTake = "ConvertUnit";
            this.Close();
        }

        private void btn_ConvertDB_Click(object sender, RoutedEventArgs e)
        {
            // With UnitID 0 the click does nothing and the dialog stays open.
            if (UnitID != 0)
            {
                if (parentWin.IsUnitStillAttached(USBComID))
                    ActionToTake = "ConvertDB";
                this.Close();
            }
        }
        private void btn_AddUnit_Click(object sender, RoutedEventArgs e)
        {
            if (UnitID != 0)
            {
                if (parentWin.IsUnitStillAttached(USBComID))
                    ActionToTake = "AddNewUnit";
                this.Close();
            }
        }

        private void ButtonSpinner_Spin(object sender, Xceed.Wpf.Toolkit.SpinEventArgs e)
        {
            ushort newUnitID = UnitID;
            // Steps up, wrapping 999 to 1 and skipping used IDs; e.g. from 998 with 999 and 1
            // used, 999 wraps to 1, which is used, giving 2.
            if (e.Direction == Xceed.Wpf.Toolkit.SpinDirection.Increase)
            {
                newUnitID++;
                if (newUnitID > 999)
                    newUnitID = 1;
                while (parentWin.UnitIDs.Contains(newUnitID) == true)
                    if (++newUnitID > 999)
                        newUnitID = 1;

                UnitID = newUnitID;
            }
            else
            {
                // At 1 the value does not step down; below that, used IDs are skipped downward
                // with 1 wrapping to 999, e.g. from 3 with 2 and 1 used the result is 999.
                if (newUnitID > 1)
                    newUnitID--;

                while (parentWin.UnitIDs.Contains(newUnitID) == true)
                    if (newUnitID == 0)
                        newUnitID = 999;
                    else if (--newUnitID == 0)
                        newUnitID = 999;

                UnitID = newUnitID;
            }
        }

        private void btn_AutoID_Click(object sender, RoutedEventArgs e)
        {
            UnitID = SuggestUnitID();
        }

        /// <summary>
        /// Returns the lowest ID from 1 to 999 not in UnitIDs, e.g. {1,2,4} gives 3; a null or
        /// empty list gives 1, and a full list also leaves 1, which the UnitID setter then rejects.
        /// </summary>
        public ushort SuggestUnitID()
        {
            if (parentWin.UnitIDs == null)
                return 1;
            ushort newUnitID = 1;
            if (parentWin.UnitIDs.Count > 0)
            {
                int UnitIDNeeded;
                for (UnitIDNeeded = 1; UnitIDNeeded < 1000; UnitIDNeeded++)
                {
                    if (parentWin.UnitIDs.Contains((ushort)UnitIDNeeded) == false)
                    {
                        newUnitID = (ushort)UnitIDNeeded;
                        break;
                    }
                }
            }
            return newUnitID;
        }

        #endregion

        #region Window Events
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // Stopping the timer first keeps a later tick from calling Close again on a window
            // that is already closing.
            dispatcherTimer.Stop();
            if (ActionToTake == "")
                ActionToTake = "Cancel";
        }
        #endregion

        private void tb_Numerics_Preview_Dec(object sender, TextCompositionEventArgs e)
        {
            // The pattern is unanchored, so composition text is accepted if it contains any digit.
            Regex regex = new Regex("[0-9]");
            if (regex.IsMatch(e.Text.ToString()))
            {
                e.Handled = false;
            }
            else
            {
                e.Handled = true;
            }
        }

        private void tb_preview_TrapEnter(object sender, KeyEventArgs e)
        {
            TextBox tbTrap = sender as TextBox;
            if (e.Key == Key.Return)
            {
                // Enter pushes the text to the source and reads it back, so a value the setter
                // rejected is replaced on screen at once by the value actually stored.
                tbTrap.GetBindingExpression(TextBox.TextProperty).UpdateSource();
                tbTrap.GetBindingExpression(TextBox.TextProperty).UpdateTarget();
            }
        }
    }
}
