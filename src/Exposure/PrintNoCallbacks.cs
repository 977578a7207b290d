/*
 * Declares callbacks that return a print number or output X and Y scales.
 */
namespace Zennenex.Services.Exposure
{
    internal delegate int PrintNoCallback();

    internal delegate void ScaleCallback(out double scaleX, out double scaleY);
}
