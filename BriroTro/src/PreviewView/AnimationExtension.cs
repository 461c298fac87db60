/*
 * Provides animation helpers driven by AnimationContext.CurrentContext. With no context, they
 * clear any running animation on the property, and Animate also sets the value directly. With a
 * context, they start a DoubleAnimation that uses the context's duration and easing mode.
 */
using System.Windows;
using System.Windows.Media.Animation;

////////////////////////////////////////////////////////////////////////////////////////////////////////////////////////////////////////////////////////////////////////////////////////////////////

namespace BriroTro.PreviewView {

    internal static class AnimationExtension {

        /// <summary>
        /// The animation is additive by default, so From and To are offsets added to the base
        /// value. For example, fromValue -20 and toValue 0 start the property 20 below its value
        /// and settle back onto it.
        /// </summary>
        public static void AnimateAdditive( this IAnimatable this_, DependencyProperty property, double fromValue, double toValue = 0, bool isAdditive = true, bool easing = true ) {
            var context = AnimationContext.CurrentContext;
            if( context == null ) {
                this_.BeginAnimation( property, null );
                return;
            }

            this_.BeginAnimation( property, null );
            var animation = new DoubleAnimation() {
                From = fromValue,
                To = toValue,
                Duration = context.Duration,
                EasingFunction = easing ? new ExponentialEase() {
                    EasingMode = context.EasingMode
                } : null,
                IsAdditive = isAdditive,
            };

            this_.BeginAnimation( property, animation );
        }

        public static void Animate( this UIElement this_, DependencyProperty property, double newValue ) {
            var context = AnimationContext.CurrentContext;
            var fromValue = (double)this_.GetValue( property );

            // A non-additive animation runs only when a context is active, the current value is a
            // number, and the value actually changes. Otherwise the running animation is cleared
            // first, because an active animation would hide the value set by SetValue.
            if( context != null && !double.IsNaN( fromValue ) && newValue != fromValue ) {
                AnimateAdditive( this_, property, fromValue, newValue, false );
            }
            else {
                this_.BeginAnimation( property, null );
                this_.SetValue( property, newValue );
            }
        }
    }
}
