/*
 * LED state values exposed through a packet's LedStatusCode property. The numbers run from 4 to
 * 10.
 */
namespace Garverel.Reader.Core.Communication.StatusCodes
{
    public enum LedStatusCode
    {
        GreenOffRedOff = 4,
        GreenOn = 5,
        GreenFlashing = 6,
        GreenRapidFlash = 7,
        RedOffGreenOff = 8,
        RedOn = 9,
        RedFlashing = 10
    }
}
