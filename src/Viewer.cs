/*
 * Choices for zoom fitting and for how pages are laid out.
 */
namespace Imiji
{
    public enum ZoomMode { Custom, FitWidth, FitPage }
    public enum ViewLayout { Continuous, Flip }
}
