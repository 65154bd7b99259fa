/*
 * Months are numbered from 1, so each member's value is its month count, with TwelveMonths being
 * 12.
 */
namespace WelbeTia.Services
{
    public enum MonthCount
    {
        OneMonth = 1,
        TwoMonths,
        ThreeMonths,
        FourMonths,
        FiveMonths,
        SixMonths,
        SevenMonths,
        EightMonths,
        NineMonths,
        TenMonths,
        ElevenMonths,
        TwelveMonths
    }
}
