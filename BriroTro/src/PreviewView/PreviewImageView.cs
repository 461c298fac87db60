/*
 * Declares PreviewImageView, a class with no members, in the preview namespace.
 */
namespace BriroTro.PreviewView {
	class PreviewImageView {
	}
}
