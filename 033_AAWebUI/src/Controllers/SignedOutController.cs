/*
 * Renders the signed-out page, passing the view an info message and a fixed background image.
 */
using System;
using System.Web.Mvc;


namespace AAWebUI.Controllers
{
    public class SignedOutController : Controller
    {
        private const string DefaultImage = "Background1.jpg";
        internal const string Name = "SignedOut";

        /// <summary>
        /// Open to anonymous callers, so the page can be reached without signing in.
        /// </summary>
        [AllowAnonymous]
        public ActionResult Index()
        {
            ViewBag.SSEnabled = false;
            ViewBag.IsInfoMessage = true;
            ViewBag.InfoMessage = Strings.SignedOutText;
            ViewBag.BackgroundImage = DefaultImage;
            return View();
        }
    }
}
