/*
 * Pairs a unique name with its display name; no logic.
 */
namespace DMCStack.Utils
{
    public class NameLookup
    {
        public string UniqueName {get;set;}
        public string DisplayName {get;set;}
    }
}
