namespace SOLNOTEC.Devices
{
    public partial class SOLNOTECMiddleAtlantic
    {
        /// <summary>
        /// A status line is a condition when it reports trouble: the unit not or nearly coping,
        /// its battery, a part to replace or a calibration. Normal states are not listed.
        /// </summary>
        private static bool isCondition(string line)
        {
            return conditionRegex.IsMatch(line);
        }
    }
}
