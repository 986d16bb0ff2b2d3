/*
 * Pairs the scope an object leaves with the scope it moves to. Neither property has a JsonProperty
 * attribute, so default naming writes them as OldScope and NewScope.
 */
namespace Cyverex.PolicyManager.Common.Suspend
{
    public class RelocateJsonData : ValueJsonData<RelocateJsonData>
    {
        public ObjectStoreDataJson OldScope { get; set; }
        public ObjectStoreDataJson NewScope { get; set; }

        public static RelocateJsonData Create(ObjectStoreDataJson oldScope, ObjectStoreDataJson newScope)
        {
            return new RelocateJsonData { OldScope = oldScope, NewScope = newScope };
        }
    }
}
