/*
 * Carries a settable array of UpdateData entries for NRF firmware.
 */
namespace Syvonor.Core;

public class Noahlink2UpdateData
{
    public UpdateData[] NrfFirmware { get; set; }
}
