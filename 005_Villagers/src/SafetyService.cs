/*
 * Holds max and min item counts. Target pairs them, TargetDef adds an item name, and UiRow keeps
 * all three as strings.
 */
namespace Villagers
{
    public struct Target
    {
        public int max, min;
        public Target(int mx, int mn){ max = mx; min = mn; }
    }
    public class TargetDef
    {
        public string item;
        public int max, min;
        public TargetDef(string i, int mx, int mn){ item = i; max = mx; min = mn; }
    }
    public class UiRow { public string item, max, min; }
}
