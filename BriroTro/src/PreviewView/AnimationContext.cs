/*
 * Holds the ambient animation settings that AnimationExtension reads. PerformAnimation runs a
 * handler with a fresh context set as the static CurrentContext, which defaults to a 0.1 s
 * ease-out. PerformWithoutAnimation runs the handler with null instead, so the helpers apply
 * values at once.
 */
using System;
using System.Windows;
using System.Windows.Media.Animation;

////////////////////////////////////////////////////////////////////////////////////////////////////////////////////////////////////////////////////////////////////////////////////////////////////

namespace BriroTro.PreviewView {

    internal class AnimationContext {

        public EasingMode EasingMode = EasingMode.EaseOut;
        public Duration Duration = new( TimeSpan.FromSeconds( 0.1 ) );
        
        ////////////////////////////////////////

        public static AnimationContext CurrentContext;

        /// <summary>
        /// The previous context is put back once the handler returns. This way a
        /// PerformWithoutAnimation nested inside PerformAnimation turns off animation only for its
        /// own handler.
        /// </summary>
        static void _performHandlerWithContext( Action<AnimationContext> handler, AnimationContext context ) {
            var previousContext = CurrentContext;
            CurrentContext = context;
            handler( context );
            CurrentContext = previousContext;
        }

        public static void PerformAnimation( Action<AnimationContext> handler ) {
            _performHandlerWithContext( handler, new() );
        }

        public static void PerformWithoutAnimation( Action<AnimationContext> handler ) {
            _performHandlerWithContext( handler, null );
        }
    }
}
