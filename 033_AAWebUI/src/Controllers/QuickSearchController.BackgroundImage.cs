/*
 * Picks the background image name for the quick search view: a "user_"-prefixed file under
 * ~/Content is used when it exists on disk, otherwise the configured name passes through
 * unchanged.
 */
namespace AAWebUI.Controllers
{
  using System.Web.Mvc;
  using SAD = Cyverex.PolicyManager.Common.SearchAnalyzer.Definition;
  using Cyverex.PolicyManager.Common;

  [Authorize]
  public partial class QuickSearchController : Controller
  {
    private void FillBackgroundImage(PolicyWebUiSettings ws)
    {
      // A null, empty or whitespace name leaves ViewBag.BackgroundImage unset.
      if (!string.IsNullOrWhiteSpace(ws.BackgroundImageName))
      {
        var path = Url.Content("~/Content/user_" + ws.BackgroundImageName);
        // The app-relative URL is mapped back to a physical path so that File.Exists can check it.
        var fileOnDisk = System.IO.File.Exists(Server.MapPath(path));
        if (fileOnDisk)
        {
          ViewBag.BackgroundImage = "user_" + ws.BackgroundImageName;
        }
        else
        {
          ViewBag.BackgroundImage = ws.BackgroundImageName;          
        }
      }
    }
  }
}
