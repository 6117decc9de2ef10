/*
 * Top-level view model bound to RootView. It owns the InstallationViewModel, exposes lazily
 * created close and refresh commands and a versioned title, and forwards Refresh to the
 * installation view model.
 */
using System;
using System.Windows.Input;
using Cyteza.Ets4.Setup.Properties;

namespace Cyteza.Ets4.Setup
{
    public class RootViewModel : PropertyNotifyBase
    {
        private ICommand _closeCommand;
        private ICommand _refreshCommand;

        public RootViewModel()
        {
            InstallationViewModel = new InstallationViewModel(this);
        }

        public InstallationViewModel InstallationViewModel { get; private set; }

        public ICommand CloseCommand
        {
            get
            {
                if (_closeCommand == null)
                {
                    // Closing the main window ends its dispatcher loop, which returns control to
                    // Ets4Setup.Run.
                    _closeCommand = new RelayCommand(param => Ets4Setup.View.Close());
                }

                return _closeCommand;
            }
        }

        public ICommand RefreshCommand
        {
            get
            {
                if (_refreshCommand == null)
                {
                    // The can-execute predicate always returns false, so controls bound to this
                    // command stay disabled; Ets4Setup.Run calls Refresh directly.
                    _refreshCommand = new RelayCommand(param => Refresh(), param => false);
                }

                return _refreshCommand;
            }
        }

        public string Title
        {
            get { return String.Format(Resources.TitleWithVersionFormat, Ets4Setup.Model.FriendlyVersion); }
        }

        public void Refresh()
        {
            InstallationViewModel.Refresh();
        }
    }
}
