/*
 * One reading of the tunnel adapter's Plug and Play state, as NativeTunDevice.Read fills it and
 * TunStartPolicy polls it.
 */
internal sealed class TunnelDeviceState
{
    internal bool Known, Present;
    internal uint Problem, QueryResult, StatusQueryResult, StatusPropertyType, StatusPropertySize;
    internal uint? ProblemStatus;

    internal string Summary
    {
        get
        {
            return "known=" + Known + " present=" + Present + " problem=" + Problem + " status=" +
                (ProblemStatus.HasValue ? "0x" + ProblemStatus.Value.ToString("X8") : "none") + " query=" + QueryResult;
        }
    }
}
