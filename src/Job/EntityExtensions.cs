/*
 * Extension method that builds a RectD from an entity geometry's location and size.
 */
using Zennenex.Kernal._2D;
using Zennenex.Entities.ZennenexJob;

namespace Zennenex.Services.Job
{
    static class EntityExtensions
    {
        public static RectD GetRect(this EntityGeoms geoms)
        {
            // Arguments go in as location X, location Y, width, height.
            return new RectD(geoms.LocationX, geoms.LocationY, geoms.Width, geoms.Height);
        }
    }
}
