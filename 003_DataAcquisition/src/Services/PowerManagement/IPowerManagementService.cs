/*
 * Declares turning system sleep prevention on and off and reading it back.
 */
namespace DataAcquisition.Services.PowerManagement
{
    public interface IPowerManagementService
    {
        void PreventSleep();
        void AllowSleep();
        bool IsSleepPrevented { get; }
    }
}
