/*
 * Shared tuning values in seconds, read directly as statics by both simulations.
 */
namespace InterpolationTest
{
    public class Settings
    {
        public static double physicsStepClient = 0.01;
        public static double physicsStepServer = 0.01;
        public static double snapStoreTime = 10.0; // 10 seconds
        public static double snapRate = 0.2; // 5Hz
        public static double renderStep = 0.01;
        /// <summary>
        /// Computed once at type initialisation, giving 0.8; later changes to snapRate leave it
        /// unchanged.
        /// </summary>
        public static double timeOffset = snapRate * 4.0;

        public static int sampleAmmount = 20;
        public static double extrapolationTime = 0.01;
        public static double reactDifference = 0.06;


        public static double lag = 0.1; // Initial signal lag
        public static Vector2D defaultVelocity = new Vector2D(0.0, 0.5);
    }
}
