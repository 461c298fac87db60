using System;
using System.Linq;
using System.Text;
using System.Runtime.Serialization;
using System.Text.Json.Serialization;

namespace Essential {
	/// <summary>Dictates properties like the application's name, copyright and product web site. Can load itself from storage.</summary>
	[DataContract]
	public class ApplicationType {
		/// <summary>The current global ApplicationType object. Typically deserialized from applicationType.json.</summary>
		public static ApplicationType Current {
			get {
				if (_current == null) {
					//Look for a file
					string directory = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetEntryAssembly().Location);

					var path = System.IO.Path.Combine(directory, "applicationType.json");
					if (System.IO.File.Exists(path)) {
						// Malformed JSON throws here and leaves _current null, so the next read
						// tries again.
						_current = (ApplicationType)System.Text.Json.JsonSerializer.Deserialize(System.IO.File.ReadAllText(path), DeserializedClass, new System.Text.Json.JsonSerializerOptions { AllowTrailingCommas = true });
					}
					if (_current == null) {
						_current = MakeDefault();
					}
					//Look for a file
					string icon_path = System.IO.Path.Combine(directory, "applicationIcon.ico");
					if (System.IO.File.Exists(icon_path)) {
						_current.ApplicationIconUri = new Uri(icon_path);
					}
				}
				return _current;
			}
		}
		static ApplicationType? _current = null;

		/// <summary>The class used by the deserializer to deserialize applicationType.json.</summary>
		public static Type DeserializedClass = typeof(ApplicationType);

		/// <summary>
		/// Yields {"Name": "&lt;entry assembly name&gt;",}, and the trailing comma is why the
		/// deserializers enable AllowTrailingCommas.
		/// </summary>
		public static string DefaultJson =
			"{" +
				$"\"{nameof(ApplicationType.Name)}\": \"{System.Reflection.Assembly.GetEntryAssembly().GetName().Name}\"," +
			"}";

		public static Func<ApplicationType> MakeDefault =
			() => {
				return (ApplicationType)System.Text.Json.JsonSerializer.Deserialize(DefaultJson, DeserializedClass, new System.Text.Json.JsonSerializerOptions { AllowTrailingCommas = true });
			};

		[DataMember]
		public string Name { get; set; } = "";

		/// <summary>
		/// As a public field it is skipped by System.Text.Json's defaults, so it is neither read
		/// from the file nor written by ToString; Current sets it from the icon file.
		/// </summary>
		public Uri? ApplicationIconUri;
		
		[DataMember]
		public string? ProductWebSiteUrl { get; set; }

		[DataMember]
		public string? Copyright { get; set; }

		public T ObjAs<T>() where T : ApplicationType => (T)this;

		public override string? ToString() {
			// Serializes with the runtime type so subclass properties are included, indented, and
			// with Unicode letters left unescaped.
			return System.Text.Json.JsonSerializer.Serialize(this, this.GetType(), new System.Text.Json.JsonSerializerOptions {
				Encoder = System.Text.Encodings.Web.JavaScriptEncoder.Create(System.Text.Unicode.UnicodeRanges.All),
				WriteIndented = true
			});
		}
	}
}
