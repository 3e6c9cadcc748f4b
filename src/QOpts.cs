/*
 * Flags that choose which model checks Quality.Collect runs; Any is true when at least one of the
 * four is on.
 */
namespace IxtaTix
{
    /// <summary>
    /// Какие проверки модели выполнять.
    /// </summary>
    public class QOpts
    {
        public bool Rooms = true, Levels = true, Names = true, Overrides = true;
        public string Rules = "agr";
        public bool TrustClass;
        public bool Any => Rooms || Levels || Names || Overrides;
    }
}
