/*
 * Reads DirectInput game controllers, lets the user zero an axis, and finds which axis the user
 * moves during a timed capture. MainForm enumerates the attached controllers once and wraps each
 * in a GameControllerObject, which polls the device and returns its axis and slider readings with
 * per-position offsets added. A 100 ms form timer rebuilds the list of readings and checks whether
 * each device is still attached, firing unplug and replug callbacks on changes. ControlDetector
 * runs its own 33 ms timer between Detect and Finish, recording each position's minimum and
 * maximum. It then reports the position with the widest swing, plus a sign and the reading at
 * finish.
 */
using System;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using SlimDX.DirectInput;
using System.Collections.Generic;

namespace Calbetra
{
    /// <summary>
    /// Wraps one acquired joystick; readings come back as a flat list in which object-enumeration
    /// axes come first and sliders follow, so a list position, not the axis kind, identifies a
    /// value for offsets, calibration and detection.
    /// </summary>
    class GameControllerObject : Callbacks.CallbackDispatcher
    {
        public const string ON_PLUGGED_BACK = "on_plugged_back";
        public const string ON_UNPLUGGED = "on_unplugged";

        public Joystick _joystick;
        private Guid _guid;
        private bool _isPlugged;

        private Dictionary<string, SlimDX.DirectInput.DeviceObjectInstance> _controls;
        private List<int> _axisValues;
        private List<int> _offsets;

        /// <summary>
        /// Acquires the device at once and fixes every axis object's range to -1000..1000, which
        /// the thresholds in ControlDetector depend on.
        /// </summary>
        public GameControllerObject(DirectInput dinput, Guid guid, Form form)
        {
            _joystick = new Joystick(dinput, guid);
            _joystick.Acquire();

            foreach (SlimDX.DirectInput.DeviceObjectInstance objinst in _joystick.GetObjects())
            {
                if ((objinst.ObjectType & ObjectDeviceType.Axis) != 0)
                {
                    _joystick.GetObjectPropertiesById((int)objinst.ObjectType).SetRange(-1000, 1000);
                }
            }

            _controls = new Dictionary<string, SlimDX.DirectInput.DeviceObjectInstance>();

            // One offset per list position, so only the first eight readings of a device have an
            // offset slot.
            _offsets = new List<int>();
            _offsets.Add(0);
            _offsets.Add(0);
            _offsets.Add(0);
            _offsets.Add(0);
            _offsets.Add(0);
            _offsets.Add(0);
            _offsets.Add(0);
            _offsets.Add(0);


            _isPlugged = true;
            _guid = guid;
            _axisValues = new List<int>();
        }

        public void addControl(string id, SlimDX.DirectInput.DeviceObjectInstance control)
        {
            _controls.ContainsKey(id);
        }

        /// <summary>
        /// Returns the previous list unchanged when acquiring or polling fails or any step throws.
        /// An unplugged device therefore keeps showing its last readings. Each successful call
        /// replaces _axisValues, which calibrateAxis reads.
        /// </summary>
        public List<int> getAxisValues()
        {
            try
            {
                if (_joystick.Acquire().IsSuccess)
                {
                    if (_joystick.Poll().IsSuccess)
                    {
                        _axisValues = new List<int>();
                        JoystickState state = _joystick.GetCurrentState();
                        IList<DeviceObjectInstance> list = _joystick.GetObjects();

                        // Offsets are indexed by the current list length. If the objects come back
                        // as X, Y then RotationZ, RotationZ takes _offsets[2].
                        for (int i = 0; i < list.Count; i++)
                        {
                            if (list[i].ObjectTypeGuid.Equals(SlimDX.DirectInput.ObjectGuid.XAxis))
                            {
                                _axisValues.Add(state.X + _offsets[_axisValues.Count]);
                            }
                            else if (list[i].ObjectTypeGuid.Equals(SlimDX.DirectInput.ObjectGuid.YAxis))
                            {
                                _axisValues.Add(state.Y + _offsets[_axisValues.Count]);
                            }
                            else if (list[i].ObjectTypeGuid.Equals(SlimDX.DirectInput.ObjectGuid.ZAxis))
                            {
                                _axisValues.Add(state.Z + _offsets[_axisValues.Count]);
                            }
                            else if (list[i].ObjectTypeGuid.Equals(SlimDX.DirectInput.ObjectGuid.RotationalXAxis))
                            {
                                _axisValues.Add(state.RotationX + _offsets[_axisValues.Count]);
                            }
                            else if (list[i].ObjectTypeGuid.Equals(SlimDX.DirectInput.ObjectGuid.RotationalYAxis))
                            {
                                _axisValues.Add(state.RotationY + _offsets[_axisValues.Count]);
                            }
                            else if (list[i].ObjectTypeGuid.Equals(SlimDX.DirectInput.ObjectGuid.RotationalZAxis))
                            {
                                _axisValues.Add(state.RotationZ + _offsets[_axisValues.Count]);
                            }
                        }

                        // Sliders are appended after the axes and take the next offset slots.
                        int[] sliders = state.GetSliders();
                        for (int i = 0; i < sliders.Length; i++)
                        {
                            _axisValues.Add(sliders[i] + _offsets[_axisValues.Count]);
                        }
                    }
                }
            }
            catch
            {

            }

            // Either a fresh list or the one from the last successful read.
            return _axisValues;
        }

        /// <summary>
        /// Subtracts the last reading from the stored offset, so a rest value now reads zero.
        /// Example: offset 0, last reading 120 gives offset -120, and a raw 120 then reads 0. Needs
        /// a prior successful read that reached this index.
        /// </summary>
        public void calibrateAxis(int index)
        {
            _offsets[index] -= _axisValues[index];
        }

        /// <summary>
        /// Callbacks fire only on a state change: being found while marked unplugged, or missing
        /// while marked plugged. Repeated calls in the same state only return the result.
        /// </summary>
        public bool checkIfIsInPluggedList(IList<DeviceInstance> list)
        {
            foreach(DeviceInstance device in list)
            {
                if (device.InstanceGuid == _guid)
                {
                    if (!_isPlugged)
                        onPluggedBack();
                    return true;
                }
            }

            if (_isPlugged)
            {
                onUnplugged();
            }
            return false;
        }

        private void onUnplugged()
        {
            _isPlugged = false;
            dispatchCallback(ON_UNPLUGGED);
        }
        private void onPluggedBack()
        {
            _isPlugged = true;
            dispatchCallback(ON_PLUGGED_BACK);
        }

        /// <summary>
        /// Unacquire comes before Dispose. Use no method that touches the joystick after this.
        /// </summary>
        public void release()
        {
            _joystick.Unacquire();

            _joystick.Dispose();
        }

        public bool isPlugged { get { return _isPlugged; } }
        public Guid guid { get { return _guid; } }
    }

    /// <summary>
    /// Watches controllers for the position that moves the most. Both of its arrays cover six
    /// positions per controller, matched to controllers by list index.
    /// </summary>
    class ControlDetector
    {
        private List<GameControllerObject> _controllers_to_monitor;
        private System.Windows.Forms.Timer timer;
        private List<int[]> _minValues, _maxValues;
        public int max_difference_value_index;
        public int multiplier;
        public GameControllerObject max_difference_device;
        public int zero_value;


        /// <summary>
        /// The arrays are built for the controllers present now. A list that grows later would have
        /// no matching entries.
        /// </summary>
        public ControlDetector(List<GameControllerObject> controllers_to_monitor){
            _controllers_to_monitor = controllers_to_monitor;

            _minValues = new List<int[]>();
            _maxValues = new List<int[]>();

            foreach (GameControllerObject controller in _controllers_to_monitor){
                _minValues.Add(new int[6]);
                _maxValues.Add(new int[6]);
            }

            timer = new System.Windows.Forms.Timer();
            // A Windows Forms timer ticks on the UI thread, so these reads interleave with the
            // form's own polling rather than running alongside it.
            timer.Interval = 33;
            timer.Tick += new EventHandler(onTimerTick);
            reset();
        }


        /// <summary>
        /// Compares with else-if, so one reading updates at most one bound. A value above the
        /// current maximum is not also tested against the minimum.
        /// </summary>
        private void onTimerTick(object sender, EventArgs e){
            for (int i = 0; i < _controllers_to_monitor.Count; i++)
            {
                GameControllerObject controller = _controllers_to_monitor[i];

                List<int> list = controller.getAxisValues();
                for(int index = 0; index<list.Count && index < _maxValues[i].Length; index++)
                {
                    if (list[index] > _maxValues[i][index])
                    {
                        _maxValues[i][index] = list[index];
                    }
                    else if (list[index] < _minValues[i][index])
                    {
                        _minValues[i][index] = list[index];
                    }

                    // The first reading past ±750 on any tracked position of any controller fixes
                    // the sign. Below -750 gives 1, above 750 gives -1, and later readings are
                    // ignored until reset.
                    if (multiplier == 0)
                    {
                        if (list[index] < -750)
                        {
                            multiplier = 1;
                        }
                        else if (list[index] > 750)
                        {
                            multiplier = -1;
                        } 
                    }
                }
            }
        }

        public void startMonitoring()
        {
            reset();
            timer.Start();
        }

        /// <summary>
        /// Picks the position with the largest max-minus-min, if it exceeds 1000. Example: readings
        /// -900 then 800 give min -900 and max 800, a swing of 1700, which qualifies. zero_value is
        /// that position's reading at the moment of finishing, not during capture.
        /// </summary>
        public bool finishAnalyseMonitoring()
        {
            timer.Stop();
            int biggestDifference = 0;

            for (int i = 0; i < _controllers_to_monitor.Count; i++)
            {
                List<int> list = _controllers_to_monitor[i].getAxisValues();
                for (int index = 0; index < list.Count && index < _maxValues[i].Length; index++)
                {
                    if(_maxValues[i][index]-_minValues[i][index] > 1000)
                    {
                        if(_maxValues[i][index] - _minValues[i][index] > biggestDifference)
                        {
                            biggestDifference = _maxValues[i][index] - _minValues[i][index];
                            max_difference_value_index = index;
                            max_difference_device = _controllers_to_monitor[i];
                            zero_value = list[index];
                        }
                        
                    }
                }
            }

            timer.Stop();

            // The index stays -1, set by reset, when no swing passed 1000.
            return max_difference_value_index != -1;
        }

        public void cancel()
        {
            timer.Stop();
            reset();
        }

        /// <summary>
        /// The detector cannot be restarted after this, since reset needs the controller list.
        /// </summary>
        public void close()
        {
            cancel();
            _controllers_to_monitor = null;
            timer = null;
        }

        /// <summary>
        /// Seeds the minimum at 1000 and the maximum at 0, rather than at the range ends, before
        /// each capture.
        /// </summary>
        public void reset()
        {
            multiplier = 0;
            zero_value = 0;
            max_difference_value_index = -1;
            max_difference_device = null;

            for(int i = 0; i<_controllers_to_monitor.Count; i++)
            {
                _minValues[i][0] = 1000;
                _minValues[i][1] = 1000;
                _minValues[i][2] = 1000;
                _minValues[i][3] = 1000;
                _minValues[i][4] = 1000;
                _minValues[i][5] = 1000;

                _maxValues[i][0] = 0;
                _maxValues[i][1] = 0;
                _maxValues[i][2] = 0;
                _maxValues[i][3] = 0;
                _maxValues[i][4] = 0;
                _maxValues[i][5] = 0;
                
            }
        }
    }

    /// <summary>
    /// Builds the UI in code and drives both polling and the detector from button handlers.
    /// </summary>
    class MainForm : Form
    {
        private DirectInput _dinput;
        private List<GameControllerObject> _controllers;
        private List<Tuple<GameControllerObject, int>> _rows;
        private ControlDetector _detector;
        private System.Windows.Forms.Timer _timer;
        private ListBox _axisList;
        private Label _statusLabel, _resultLabel;

        [STAThread]
        static void Main()
        {
            Application.Run(new MainForm());
        }

        /// <summary>
        /// Controllers are enumerated only here, so a device attached later never appears. The
        /// callbacks read _statusLabel when they run, after it has been assigned further down.
        /// </summary>
        public MainForm()
        {
            Text = "Calbetra";
            ClientSize = new System.Drawing.Size(600, 400);
            _dinput = new DirectInput();
            _controllers = new List<GameControllerObject>();
            _rows = new List<Tuple<GameControllerObject, int>>();
            foreach (DeviceInstance device in _dinput.GetDevices(DeviceClass.GameController, DeviceEnumerationFlags.AttachedOnly))
            {
                GameControllerObject controller = new GameControllerObject(_dinput, device.InstanceGuid, this);
                controller.addCallback(GameControllerObject.ON_UNPLUGGED, delegate { _statusLabel.Text = controller.guid + " unplugged"; });
                controller.addCallback(GameControllerObject.ON_PLUGGED_BACK, delegate { _statusLabel.Text = controller.guid + " plugged back"; });
                _controllers.Add(controller);
            }
            _detector = new ControlDetector(_controllers);

            _axisList = new ListBox { Dock = DockStyle.Fill };
            Controls.Add(_axisList);
            FlowLayoutPanel panel = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true };
            Controls.Add(panel);
            addButton(panel, "Calibrate", new EventHandler(onCalibrateClick));
            addButton(panel, "Detect", delegate { _detector.startMonitoring(); });
            addButton(panel, "Finish", new EventHandler(onFinishClick));
            addButton(panel, "Cancel", delegate { _detector.cancel(); });
            _statusLabel = new Label { AutoSize = true };
            _resultLabel = new Label { AutoSize = true };
            panel.Controls.AddRange(new Control[] { _statusLabel, _resultLabel });

            _timer = new System.Windows.Forms.Timer();
            _timer.Interval = 100;
            _timer.Tick += new EventHandler(onTimerTick);
            _timer.Start();
            FormClosed += new FormClosedEventHandler(onFormClosed);
        }

        private void addButton(Control panel, string text, EventHandler onClick)
        {
            Button button = new Button();
            button.Text = text;
            button.Click += onClick;
            panel.Controls.Add(button);
        }

        /// <summary>
        /// Rebuilds the whole list each tick. _rows is cleared and filled in step with the items,
        /// so a list index maps to a (controller, position) pair.
        /// </summary>
        private void onTimerTick(object sender, EventArgs e)
        {
            IList<DeviceInstance> attached = _dinput.GetDevices(DeviceClass.GameController, DeviceEnumerationFlags.AttachedOnly);
            int selected = _axisList.SelectedIndex;
            _axisList.BeginUpdate();
            _axisList.Items.Clear();
            _rows.Clear();
            foreach (GameControllerObject controller in _controllers)
            {
                controller.checkIfIsInPluggedList(attached);
                List<int> values = controller.getAxisValues();
                for (int i = 0; i < values.Count; i++)
                {
                    _rows.Add(Tuple.Create(controller, i));
                    _axisList.Items.Add(controller.guid + " axis " + i + ": " + (controller.isPlugged ? values[i].ToString() : "unplugged"));
                }
            }
            // Restores the earlier selection only if that index still exists. A selection of -1 is
            // restored as no selection.
            if (selected < _axisList.Items.Count)
                _axisList.SelectedIndex = selected;
            _axisList.EndUpdate();
        }

        /// <summary>
        /// Uses _rows to turn the selected line into a controller and position, then zeros that
        /// position at its last reading.
        /// </summary>
        private void onCalibrateClick(object sender, EventArgs e)
        {
            if (_axisList.SelectedIndex != -1)
            {
                Tuple<GameControllerObject, int> row = _rows[_axisList.SelectedIndex];
                row.Item1.calibrateAxis(row.Item2);
            }
        }

        /// <summary>
        /// Only reads the detector fields when finishAnalyseMonitoring found a winner, since
        /// max_difference_device is null otherwise.
        /// </summary>
        private void onFinishClick(object sender, EventArgs e)
        {
            if (_detector.finishAnalyseMonitoring())
                _resultLabel.Text = "axis " + _detector.max_difference_value_index + " of " + _detector.max_difference_device.guid + ", multiplier " + _detector.multiplier + ", zero " + _detector.zero_value;
            else
                _resultLabel.Text = "no control moved";
        }

        /// <summary>
        /// Stops both timers before releasing devices, so no tick polls a disposed joystick.
        /// </summary>
        private void onFormClosed(object sender, FormClosedEventArgs e)
        {
            _timer.Stop();
            _detector.close();
            foreach (GameControllerObject controller in _controllers)
            {
                controller.release();
            }
        }
    }
}
