/*
 * Redirects anonymous requests for this route on to the Index action of the Microsoft sign-in
 * controller.
 */
using System.Web.Mvc;

namespace AAWebUI.Controllers
{
  public class ExternalSigninController : Controller
  {
    internal const string Name = "ExternalSignin";

    [AllowAnonymous]
    public ActionResult Index()
    {
        //backward compatibility
        return RedirectToAction("Index", "MicrosoftSignin");
    }
  }
}
