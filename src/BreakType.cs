/*
 * Lists two break kinds, stored in one byte each.
 */
namespace MelbeMex.Transport.GenericProtocol
{
    public enum BreakType : byte
    {
        OrdinaryBreak = 0,
        NonDrivingWork = 1,
    }
}
