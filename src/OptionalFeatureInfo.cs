/*
 * Represents one selectable option belonging to a package: its display text, the engine variable
 * it drives, whether the user may change it and whether it is chosen. Every assignment to Install
 * notifies bindings and writes 1 or 0 into the engine's numeric variable of that name.
 */
using System.ComponentModel;

namespace Cyteza.Ets4.Setup
{
    public class OptionalFeatureInfo : PropertyNotifyBase
    {
        #region Private Member

        private readonly string _text;
        [Localizable(false)]
        private readonly string _variable;
        private readonly bool _editable;
        private bool _install;

        #endregion

        #region Constructor

        public OptionalFeatureInfo(string text, [Localizable(false)] string variable, bool editable, bool install)
        {
            _text = text;
            _variable = variable;
            _editable = editable;
            // Assigned through the setter after _variable is set, so the initial choice is written
            // to the engine as well. This requires Ets4Setup.Model to exist first.
            Install = install;
        }

        #endregion

        #region Public Properties

        public string Text
        {
            get { return _text; }
        }

        public string Variable
        {
            get { return _variable; }
        }

        public bool Editable
        {
            get { return _editable; }
        }

        public bool Install
        {
            get { return _install; }
            set
            {
                _install = value;
                OnPropertyChanged("Install");
                Ets4Setup.Model.Bootstrapper.Engine.NumericVariables[Variable] = value ? 1 : 0;
            }
        }

        #endregion
    }
}
