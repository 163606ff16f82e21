/*
 * Fixed window dimensions of 800 by 630, exposed as compile-time constants.
 */
using Midanix.Plus.Properties;

namespace Midanix.Plus.Views.Styles.CustomControls
{
    class MidanixWindowSize
    {
        public const double WindowWidth = 800;
        public const double WindowHeight = 630;
    }
}
