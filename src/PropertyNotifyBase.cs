/*
 * Base class that raises PropertyChanged for a named property on behalf of derived view models.
 */
using System.ComponentModel;
using System.Diagnostics;

namespace Cyteza.Ets4.Setup
{
    public abstract class PropertyNotifyBase : INotifyPropertyChanged
    {
        #region Public Events

        public event PropertyChangedEventHandler PropertyChanged;

        #endregion

        #region Public Methods

        [Conditional("DEBUG")]
        [DebuggerStepThrough]
        public void VerifyPropertyName(string propertyName)
        {
            var descriptor = TypeDescriptor.GetProperties(this)[propertyName];
        }

        #endregion

        #region Protected Methods

        protected virtual void OnPropertyChanged([Localizable(false)] string propertyName)
        {
            // The handler is copied to a local first, so a subscriber removed on another thread
            // between the null check and the call cannot cause a null invocation.
            var handler = PropertyChanged;
            if (handler != null)
            {
                var e = new PropertyChangedEventArgs(propertyName);
                handler(this, e);
            }
        }

        #endregion
    }
}
