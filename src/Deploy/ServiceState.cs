namespace Deploy;


/// <summary>
/// Values are explicit so they remain stable if stored or compared numerically.
/// </summary>
public enum ServiceState
{
    Unspecified = 0, // 0x00000000
    Running = 1, // 0x00000001
    Stopped = 2, // 0x00000002
    Failed = 3, // 0x00000003
}
