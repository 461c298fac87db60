/*
 * Plays the completion alert video in a loop. Each time playback ends, it rewinds the video if the
 * element is still in a window and otherwise drops the video source.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace BriroTro
{
	/// <summary> 終了アラート時に見せる動画再生エレメント。
	/// </summary>
    class CompletionAlertVideoAccessoryViewMediaElement : MediaElement
    {
		public CompletionAlertVideoAccessoryViewMediaElement() : base()
		{
            this.MediaEnded += (sender, e) =>
            {
                // Only MediaElement senders with a Source are handled, so a video already released
                // is never restarted.
                var mediaElement = sender as MediaElement;

                if (mediaElement != null)
                {
                    if (mediaElement.Source != null)
                    {
                        if (Window.GetWindow(mediaElement) == null)
                        { // Alertのウィンドウが閉じていた場合はメモリリークしないようにvideoを解放する。
                            mediaElement.Source = null;
                        }
                        else
                        {
							// Rewinding on every MediaEnded is what makes the video loop for as
							// long as the alert is open.
							mediaElement.Position = TimeSpan.Zero;
                        }
                    }
                }
            };
        }
    }
}
