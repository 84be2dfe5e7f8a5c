namespace MELVENIX.One.Compute.Core.ServiceContracts
{
    /// <summary>
    /// Something that writes to a logger it is given.
    /// </summary>
    public interface ILogSource
    {
        ILogger Logger { get; set; }
    }
}
