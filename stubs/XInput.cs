// Stand-in for SharpDX.XInput: a plain XInput pad for a machine that has none. The pad is a text file
// named by the environment variable XINPUT_PAD_FILE: it is plugged in while the file exists, and its
// three integers are "Buttons LeftThumbX LeftThumbY". Vibration goes to the same name plus ".vibration".
using System;
using System.IO;

namespace SharpDX.XInput
{
    public enum UserIndex
    {
        One = 0
    }

    [Flags]
    public enum GamepadButtonFlags : short
    {
        None = 0,
        DPadUp = 0x0001,
        DPadDown = 0x0002,
        DPadLeft = 0x0004,
        DPadRight = 0x0008,
        Start = 0x0010,
        Back = 0x0020,
        A = 0x1000,
        B = 0x2000,
        X = 0x4000,
        Y = unchecked((short)0x8000)
    }

    public struct Gamepad
    {
        public GamepadButtonFlags Buttons;
        public short LeftThumbX;
        public short LeftThumbY;
    }

    public struct State
    {
        public Gamepad Gamepad;
    }

    public struct Vibration
    {
        public ushort LeftMotorSpeed;
        public ushort RightMotorSpeed;
    }

    public class Controller
    {
        private string pad_file;

        public Controller(UserIndex user_index)
        {
            pad_file = Environment.GetEnvironmentVariable("XINPUT_PAD_FILE");
        }

        public bool IsConnected
        {
            get { return !string.IsNullOrEmpty(pad_file) && File.Exists(pad_file); }
        }

        public State GetState()
        {
            State state = new State();
            string[] values;
            try
            {
                values = File.ReadAllText(pad_file).Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            }
            catch (IOException)
            {
                return state;
            }
            if (values.Length < 3)
            {
                return state;
            }
            state.Gamepad.Buttons = (GamepadButtonFlags)(short)int.Parse(values[0]);
            state.Gamepad.LeftThumbX = short.Parse(values[1]);
            state.Gamepad.LeftThumbY = short.Parse(values[2]);
            return state;
        }

        public void SetVibration(Vibration vibration)
        {
            File.WriteAllText(pad_file + ".vibration", vibration.LeftMotorSpeed + " " + vibration.RightMotorSpeed);
        }
    }
}
