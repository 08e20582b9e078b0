/*
 * Gives named error kinds fixed negative int codes, so a raw int can be cast to or compared with a
 * named error.
 */
namespace Jalnovik.EDS.ValtaNix
{
    public enum CVErrEnum : int
    {
        ErrDiv0 = -2146826281,
        ErrGettingData = -2146826245,
        ErrNA = -2146826246,
        ErrName = -2146826259,
        ErrNull = -2146826288,
        ErrNum = -2146826252,
        ErrRef = -2146826265,
        ErrValue = -2146826273
    }
}
