using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

// Burn's managed host creates the bootstrapper application named here.
[assembly: BootstrapperApplication(typeof(Cyteza.Ets4.Setup.Ets4Setup))]
