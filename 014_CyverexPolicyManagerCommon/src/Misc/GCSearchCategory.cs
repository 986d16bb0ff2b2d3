/*
 * Search categories numbered explicitly from 0 for Users to 3 for Contacts.
 */
namespace Cyverex.PolicyManager.Common.Misc
{
    public enum GCSearchCategory
    {
        Users = 0,
        Groups = 1,
        Computers = 2,
        Contacts = 3,
    }
}
