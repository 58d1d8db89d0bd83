/*
 * A min-max range with a step, sent as "min-max/step".
 */
namespace SOLNOTEC.BaseClass.EntityModel
{
    public class SOLNOTECRange
    {
        public int min;
        public int max;
        public int step;
    }
}
