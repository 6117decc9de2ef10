/*
 * Wraps the bootstrapper application passed to its constructor and exposes its Command and Engine,
 * along with version values for display. Version comes from the file version of the executing
 * assembly; it is read on first access and then cached. FriendlyVersion is a resource string.
 */
using System;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using System.Diagnostics;

namespace Cyteza.Ets4.Setup
{
    public class Model
    {
        #region Private Member

        private System.Version _version;

        #endregion

        #region Constructor

        public Model(BootstrapperApplication bootstrapper)
        {
            Bootstrapper = bootstrapper;
        }

        #endregion

        #region Public Properties

        public BootstrapperApplication Bootstrapper { get; private set; }

        public Command Command
        {
            get { return Bootstrapper.Command; }
        }

        public Engine Engine
        {
            get { return Bootstrapper.Engine; }
        }

        public System.Version Version
        {
            get
            {
                // Computed only once. System.Version throws if FileVersion is null or is not a
                // dotted number, and that exception surfaces from this getter.
                if (null == _version)
                {
                    var assembly = System.Reflection.Assembly.GetExecutingAssembly();
                    FileVersionInfo fvi = FileVersionInfo.GetVersionInfo(assembly.Location);
                    _version = new System.Version(fvi.FileVersion);
                }
                return _version;
            }
        }

        public string FriendlyVersion
        {
            get { return Properties.Resources.FriendlyVersion; }

        }

        #endregion
    }
}
