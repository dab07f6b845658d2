/*
 * Holds a current and maximum scale, with a factory that starts them at 1 and 4.
 */
namespace Elravex.MediaEngine
{
    public class ScaleInfo
    {
        public float CurrentScale { get; set; }
        public float MaxScale { get; set; }

        /// <summary>
        /// Each call builds a new instance, so callers can change it without affecting other
        /// callers.
        /// </summary>
        public static ScaleInfo GetDefault()
        {
            return new ScaleInfo()
                {
                    CurrentScale = 1,MaxScale =4
                };
        }
    }
}
