// Stand-in for SlimDX's DirectInput (Windows only), not the real library: the attached controllers
// are the lines "<instance guid> Name=raw ..." of the file named by SLIMDX_JOYSTICKS (see README.md).
using System;
using System.Collections.Generic;
using System.IO;

namespace SlimDX
{
    public struct Result
    {
        public bool IsSuccess { get; internal set; }
    }
}

namespace SlimDX.DirectInput
{
    public enum DeviceClass { GameController }

    public enum DeviceEnumerationFlags { AttachedOnly }

    public enum ObjectDeviceType { AbsoluteAxis = 2, Axis = 3 }

    public static class ObjectGuid
    {
        /// <summary>
        /// NewGuid gives new values on every run in this stub, unlike SlimDX, whose object-type
        /// GUIDs are fixed DirectInput constants.
        /// </summary>
        public static readonly Guid XAxis = Guid.NewGuid();
        public static readonly Guid YAxis = Guid.NewGuid();
        public static readonly Guid ZAxis = Guid.NewGuid();
        public static readonly Guid RotationalXAxis = Guid.NewGuid();
        public static readonly Guid RotationalYAxis = Guid.NewGuid();
        public static readonly Guid RotationalZAxis = Guid.NewGuid();
        public static readonly Guid Slider = Guid.NewGuid();
        internal static readonly Guid[] All = { XAxis, YAxis, ZAxis, RotationalXAxis, RotationalYAxis, RotationalZAxis, Slider };
        internal static readonly string[] Names = { "X", "Y", "Z", "RotationX", "RotationY", "RotationZ", "Slider" };
    }

    public class DeviceInstance
    {
        public Guid InstanceGuid { get; internal set; }
    }

    public class DeviceObjectInstance
    {
        internal int Kind, Min, Max = 65535;

        public ObjectDeviceType ObjectType { get; internal set; }
        public Guid ObjectTypeGuid { get { return ObjectGuid.All[Kind]; } }

        public void SetRange(int min, int max)
        {
            Min = min;
            Max = max;
        }
    }

    public class JoystickState
    {
        internal int[] Axes = new int[6];
        internal List<int> Sliders = new List<int>();

        public int X { get { return Axes[0]; } }
        public int Y { get { return Axes[1]; } }
        public int Z { get { return Axes[2]; } }
        public int RotationX { get { return Axes[3]; } }
        public int RotationY { get { return Axes[4]; } }
        public int RotationZ { get { return Axes[5]; } }

        public int[] GetSliders()
        {
            return Sliders.ToArray();
        }
    }

    public class DirectInput
    {
        internal static List<string[]> ReadLines()
        {
            List<string[]> lines = new List<string[]>();
            string path = Environment.GetEnvironmentVariable("SLIMDX_JOYSTICKS");
            if (path != null && File.Exists(path))
            {
                foreach (string line in File.ReadAllLines(path))
                {
                    string[] words = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                    if (words.Length > 0)
                        lines.Add(words);
                }
            }
            return lines;
        }

        /// <summary>
        /// This stub ignores deviceClass and flags and lists every line of the file, whereas SlimDX
        /// filters by class and attachment.
        /// </summary>
        public IList<DeviceInstance> GetDevices(DeviceClass deviceClass, DeviceEnumerationFlags flags)
        {
            List<DeviceInstance> devices = new List<DeviceInstance>();
            foreach (string[] words in ReadLines())
            {
                devices.Add(new DeviceInstance { InstanceGuid = new Guid(words[0]) });
            }
            return devices;
        }
    }

    public class Joystick : IDisposable
    {
        private Guid _guid;
        private List<DeviceObjectInstance> _objects = new List<DeviceObjectInstance>();
        private JoystickState _state = new JoystickState();

        /// <summary>
        /// The dinput argument is ignored here, while SlimDX creates the device through it.
        /// </summary>
        public Joystick(DirectInput dinput, Guid guid)
        {
            _guid = guid;
            string[] words = Find();
            for (int i = 1; words != null && i < words.Length; i++)
            {
                DeviceObjectInstance objinst = new DeviceObjectInstance();
                objinst.Kind = Array.IndexOf(ObjectGuid.Names, words[i].Split('=')[0]);
                objinst.ObjectType = (ObjectDeviceType)(i << 8) | ObjectDeviceType.AbsoluteAxis;
                _objects.Add(objinst);
            }
        }

        private string[] Find()
        {
            foreach (string[] words in DirectInput.ReadLines())
            {
                if (new Guid(words[0]) == _guid)
                    return words;
            }
            return null;
        }

        public Result Acquire()
        {
            return new Result { IsSuccess = Find() != null };
        }

        /// <summary>
        /// Empty in this stub, whereas SlimDX releases the device's access on Unacquire.
        /// </summary>
        public void Unacquire()
        {
        }

        public Result Poll()
        {
            string[] words = Find();
            if (words == null)
                return new Result();

            _state = new JoystickState();
            for (int i = 0; i < _objects.Count && i + 1 < words.Length; i++)
            {
                DeviceObjectInstance objinst = _objects[i];
                long raw = long.Parse(words[i + 1].Split('=')[1]);
                int value = objinst.Min + (int)((objinst.Max - objinst.Min) * raw / 65535);
                if (objinst.Kind == 6)
                    _state.Sliders.Add(value);
                else
                    _state.Axes[objinst.Kind] = value;
            }
            return new Result { IsSuccess = true };
        }

        public IList<DeviceObjectInstance> GetObjects()
        {
            return _objects;
        }

        public DeviceObjectInstance GetObjectPropertiesById(int id)
        {
            return _objects.Find(delegate(DeviceObjectInstance objinst) { return (int)objinst.ObjectType == id; });
        }

        public JoystickState GetCurrentState()
        {
            return _state;
        }

        public void Dispose()
        {
            _objects.Clear();
        }
    }
}
