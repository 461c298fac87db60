/*
 * Contract for whatever shows alerts. PresentAlert shows one and completes with the chosen button,
 * and PresentError wraps an exception's message in a default alert and presents it the same way.
 */
using System;
using System.Threading.Tasks;

namespace Essential {

	public interface IAlertParent {
		Task<Alert.Button> PresentAlert(Alert alert);
		void DismissAlert(Alert alert, Alert.Button resultButton);

		async Task<Alert.Button> PresentError(Exception error) {
			Alert alert;
			if (error is Error essentialError) {
				alert = new Alert(error.Message, essentialError.RecoverySuggestion ?? "");
			} else {
				alert = new Alert(error.Message, "");
			}
			return await this.PresentAlert(alert);
		}
	}
}
