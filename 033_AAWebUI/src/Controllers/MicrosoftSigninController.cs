/*
 * Renders the sign-in page view for anonymous visitors, passing no model.
 */
using System.Web.Mvc;

namespace AAWebUI.Controllers
{
  public class MicrosoftSigninController : Controller
  {
    internal const string Name = "MicrosoftSignin";

    [AllowAnonymous]
    public ActionResult Index()
    {
      return View();
    }
  }
}
