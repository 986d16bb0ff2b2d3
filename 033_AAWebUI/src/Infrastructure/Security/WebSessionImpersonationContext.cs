/*
 * Impersonates by placing a value in session state under a key for the object's lifetime. Undo
 * clears that key once, and disposal calls Undo.
 */
using System;
using System.Web;

namespace AAWebUI.Infrastructure.Security
{
  internal sealed class WebSessionImpersonationContext : WebImpersonationContext
  {
    private readonly string _key;
    private bool _undone;

    public WebSessionImpersonationContext(string key, string value)
    {
      if (string.IsNullOrWhiteSpace(key)) throw new ArgumentException(nameof(key));
      _key = key;
      // Needs a current HTTP context with session state available.
      HttpContext.Current.Session[key] = value;
    }

    public override void Undo()
    {
      if (_undone) return;
      HttpContext.Current.Session[_key] = null;
      _undone = true;
    }

    protected override void InternalDispose()
    {
      base.InternalDispose();
      Undo();
    }
  }
}
