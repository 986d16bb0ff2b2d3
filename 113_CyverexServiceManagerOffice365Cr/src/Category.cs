/*
 * Six kinds of property test, each mapped to its own annotation term by the converter.
 */
namespace Cyverex.ServiceManager.Office365.Crawler;

internal enum Category
{
    SearchSelectable = 0,
    InstanceSelectable = 1,
    DirectSelectable = 2,
    SearchExpandable = 3,
    InstanceExpandable = 4,
    DirectExpandable = 5,
}
