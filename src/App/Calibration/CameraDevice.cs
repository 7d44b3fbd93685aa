/*
 * Holds one camera's index, name and virtual flag. DisplayName adds one of two StringTable strings
 * to the name, depending on IsVirtual, and ToString returns that same text.
 */
using App2;

namespace App.Calibration
{
    public class CameraDevice
    {
        private int index;
        private string name = string.Empty;
        private bool isVirtual;

        public int Index
        {
            get => index;
            set => index = value;
        }

        public string Name
        {
            get => name;
            set => name = value;
        }

        public bool IsVirtual
        {
            get => isVirtual;
            set => isVirtual = value;
        }

        public string DisplayName => IsVirtual ? Name + StringTable.GetString112() : Name + StringTable.GetString111();

        public override string ToString() => DisplayName;
    }
}
