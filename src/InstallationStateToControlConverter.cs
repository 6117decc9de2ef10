/*
 * Picks the view to show for an InstallationState value in a one-way WPF binding. Each view is
 * built on first request and kept in a static field, so every converter instance and every later
 * conversion for that state returns the same control object. DetectedPresent, EulaAccepted and
 * Applying share one view, and so do Applied and Failed. Every other listed state has its own
 * view.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Resources;

namespace Cyteza.Ets4.Setup
{
    public class InstallationStateToControlConverter : IValueConverter
    {
        /// <summary>
        /// These fields are static, so they last for the whole process and are shared by all
        /// converter instances. Each stays null until its state is first converted.
        /// </summary>
        private static InitializingControl _cachedInitializingControl;
        private static WelcomeAndEulaControl _cachedWelcomeAndEulaControl;
        private static InstallationDetectedControl _cachedDetectedControl;
        private static DifferentVersionDetectedControl _cachedDifferentVersionDetectedControl;
        private static InstallationCompleteControl _cachedCompleteControl;
        private static IntermediateRebootRequiredControl _cachedIntermediateRebootRequiredControl;

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Unboxing a null value throws NullReferenceException, and a boxed value of an
            // unrelated type throws InvalidCastException, before the switch runs.
            var state = (InstallationState)value; 

            switch (state)
            {
                case InstallationState.Initializing:
                    if (_cachedInitializingControl == null)
                    {
                        _cachedInitializingControl = new InitializingControl();
                    }
                    return _cachedInitializingControl;

                case InstallationState.DetectedAbsent:
                    if (_cachedWelcomeAndEulaControl == null)
                    {
                        _cachedWelcomeAndEulaControl = new WelcomeAndEulaControl();
                    }
                    return _cachedWelcomeAndEulaControl;

                // Detection, EULA acceptance and apply progress all reuse one view instance.
                case InstallationState.DetectedPresent:
                case InstallationState.EulaAccepted:
                case InstallationState.Applying:
                    if (_cachedDetectedControl == null)
                    {
                        _cachedDetectedControl = new InstallationDetectedControl();
                    }
                    return _cachedDetectedControl;

                case InstallationState.DetectedDifferentVersion:
                    if (_cachedDifferentVersionDetectedControl == null)
                    {
                        _cachedDifferentVersionDetectedControl = new DifferentVersionDetectedControl();
                    }
                    return _cachedDifferentVersionDetectedControl;

                case InstallationState.Applied:
                case InstallationState.Failed:
                    if (_cachedCompleteControl == null)
                    {
                        _cachedCompleteControl = new InstallationCompleteControl();
                    }
                    return _cachedCompleteControl;

                case InstallationState.RebootRequired:
                    if (_cachedIntermediateRebootRequiredControl == null)
                    {
                        _cachedIntermediateRebootRequiredControl = new IntermediateRebootRequiredControl();
                    }
                    return _cachedIntermediateRebootRequiredControl;
            }

            // Reached only for a value with no case above, such as an integer cast to
            // InstallationState that names no member.
            throw new InvalidCastException();
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Always throws, so bindings that use this converter must not write back.
            throw new NotImplementedException();
        }
    }
}
