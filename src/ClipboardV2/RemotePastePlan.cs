/*
 * Holds no data; the private constructor leaves Empty as the only instance.
 */
namespace CALVEDEX.ClipboardV2
{
    public sealed class RemotePastePlan
    {
        private RemotePastePlan()
        {
        }

        public static readonly RemotePastePlan Empty = new RemotePastePlan();
    }
}
