/*
 * Declares the client hook that sends telemetry when a report is due.
 */
namespace ZenveLin.Abstract
{
    public interface IClientTelemetryReporter
    {
        void ReportIfNeeded();
    }
}
