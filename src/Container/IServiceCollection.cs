namespace LorveDor.Installer.Container;

/// <summary>
/// The registrations, in order; the provider lets the last one for a service type win.
/// </summary>
public interface IServiceCollection : IList<ServiceDescriptor>
{
}
