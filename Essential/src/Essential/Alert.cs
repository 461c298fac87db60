/*
 * Models an alert for an IAlertParent to show: a title, subtitle, message and extra text, an
 * optional data context and a set of buttons. Each setter reports its change by name through
 * CurrentPropertyDidChange. Buttons default to the shared OK button and the type defaults to
 * Warning. A button header may end with an access-key marker, which is split off when the header
 * is set.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;

namespace Essential {
	public class Alert: Essential.INotifyPropertyChanged_Plus {
		public enum Type {
			Plain,
			Information,
			Warning,
			Error,
		}
		/// <summary>
		/// Because Button is a record, two buttons with the same identifier, header, access key and
		/// flags compare equal.
		/// </summary>
		public record Button {
			public string Identifier { get; set; }
			public string HiddenAccessKey { get; private set; }
			private string _header;
			public string Header {
				get => _header;
				set {
					_header = value;
					// A trailing "(_X)" marks an access key, so "Save (_S)" becomes header "Save "
					// with HiddenAccessKey "S". Other headers are kept as given, and a null header
					// throws in Regex.Match.
					var keyMatch = Regex.Match(_header, @"^(.*?)\(_(.)\)$");
					if (keyMatch.Success) {
						_header = keyMatch.Groups[1].Value;
						this.HiddenAccessKey = keyMatch.Groups[2].Value;
					}
				}
			}
			public bool IsCancel { get; set; }
			public bool IsDefault { get; set; }
			public Button() {
				// The default header is written to the field directly, so it skips the access-key
				// parsing.
				this._header = "button";
			}
			/// <summary>
			/// Shared instances for every alert that lists them, with titles taken from the
			/// localized table.
			/// </summary>
			public static Button OkButton = new Button {
				Identifier = "ok",
				IsDefault = true,
				Header = EssentialAssets.LocalizableTable["Alert.Button.OkButton.Title"]
			};
			public static Button CancelButton = new Button {
				Identifier = "cancel",
				IsCancel = true,
				Header = EssentialAssets.LocalizableTable["Alert.Button.CancelButton.Title"]
			};
		}

		private object _dataContext;

		public Type AlertType { get; set; }

		public object DataContext {
			get {
				return _dataContext;
			}
			set {
				_dataContext = value;
				CurrentPropertyDidChange(nameof(DataContext));
			}
		}
		
		public IAlertParent Parent { get; set; }

		public Alert(string message, string additionalMessage, string title = "", string subtitle = "", object dataContext = null) {
			this.Title = title;
			this.Subtitle = subtitle;
			this.Message = message;
			this.AdditionalMessage = additionalMessage;
			this.DataContext = dataContext;
			this.Buttons = new Alert.Button[] { Alert.Button.OkButton };
			this.AlertType = Type.Warning;
		}

		#region Visible Properties

		private string _title = "";
		public string Title {
			get => _title;
			set {
				_title = value;
				this.CurrentPropertyDidChange(nameof(Title));
			}
		}

		private string _subtitle = "";
		public string Subtitle {
			get => _subtitle;
			set {
				_subtitle = value;
				this.CurrentPropertyDidChange(nameof(Subtitle));
			}
		}

		private string _message = "";
		public string Message {
			get => _message;
			set {
				_message = value;
				this.CurrentPropertyDidChange(nameof(Message));
			}
		}

		private string _additionalMessage = "";
		public string AdditionalMessage {
			get => _additionalMessage;
			set {
				_additionalMessage = value;
				this.CurrentPropertyDidChange(nameof(AdditionalMessage));
			}
		}

		private Button[] _buttons = new Button[0];
		public Button[] Buttons {
			get {
				// Both the getter and the setter copy the array, so editing a returned array
				// changes nothing; assign a new array to update the alert and send a notification.
				return _buttons.ToArray();
			}
			set {
				_buttons = value.ToArray();
				this.CurrentPropertyDidChange(nameof(Buttons));
			}
		}

		#endregion
	}
}
