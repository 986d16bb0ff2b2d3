namespace Cyverex.CommonUI.Dialogs
{
    using System;
    using System.Windows;
    using System.Windows.Media.Effects;

    /// <summary>
    /// Blurs the parent window while a dialog is shown over it; disposing restores the parent's own effect.
    /// </summary>
    public sealed class ParentBlurer : IDisposable
    {
        private readonly Window _parent;
        private readonly Effect _previousEffect;

        public ParentBlurer(Window parent)
        {
            _parent = parent;
            if (_parent != null)
            {
                _previousEffect = _parent.Effect;
                _parent.Effect = new BlurEffect { Radius = 4 };
            }
        }

        public void Dispose()
        {
            if (_parent != null)
            {
                _parent.Effect = _previousEffect;
            }
        }
    }
}
