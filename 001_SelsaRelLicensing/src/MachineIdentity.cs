/*
 * Supplies the computer's identifier and display name to licensing code.
 */
namespace SelsaRel.Licensing;

public interface IMachineIdentity
{
    string MachineId { get; }
    string MachineName { get; }
}

/// <summary>
/// Returns exactly the values given at construction, for code that needs a fixed identity.
/// </summary>
internal sealed class FakeMachineIdentity : IMachineIdentity
{
    public FakeMachineIdentity( string machineId, string machineName )
    {
        this.MachineId = machineId;
        this.MachineName = machineName;
    }

    public string MachineId { get; }
    public string MachineName { get; }
}
