namespace Shared.Client.Logic.Components.Setup
{
    /// <summary>
    /// Result of retrieving the setup: null on success, else the error.
    /// </summary>
    public delegate void InitializeSetupResultDelegate(string errorMessage);
}
