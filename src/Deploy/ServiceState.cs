/*
 * Run states a deployed system service can be in, with Unspecified as the zero default.
 */
namespace Deploy;


public enum ServiceState
{
    Unspecified = 0,
    Running = 1,
    Stopped = 2,
    Failed = 3,
}
