// Stand-in for the host's SDK (Crestron.DeviceDrivers): a plain value that the host and a driver hand each other.
using System;
using System.Globalization;

namespace Crestron.DeviceDrivers.EntityModel.Data
{
    public readonly struct DriverEntityValue
    {
        public DriverEntityValue(object value)
        {
            Value = value;
        }

        /// <summary>A string, a long or a bool.</summary>
        public object Value { get; }

        public override string ToString()
        {
            return Convert.ToString(Value, CultureInfo.InvariantCulture) ?? string.Empty;
        }
    }
}
