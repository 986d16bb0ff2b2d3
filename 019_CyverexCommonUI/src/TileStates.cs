namespace Cyverex.CommonUI
{
    using System;
    using System.Windows.Media;

    /// <summary>
    /// Whether a tile's toggle is offered: enabled, shown but disabled, or hidden.
    /// </summary>
    public enum UserActionState
    {
        Enabled,
        Disabled,
        Hidden
    }

    /// <summary>
    /// The state of a tile's content.
    /// </summary>
    public enum ControlState
    {
        Ready,
        Loading,
        Error
    }

    /// <summary>
    /// The health a tile shows.
    /// </summary>
    public enum HealthStatus
    {
        NoStatus,
        Ok,
        Warning,
        Error
    }

    public interface IHealthStatusProvider
    {
        HealthStatus HealthStatus { get; set; }

        event EventHandler<PropertyChangedEventArgs<HealthStatus>> HealthStatusChanged;
    }

    /// <summary>
    /// An icon given at several sizes; the one nearest the size asked for is used.
    /// </summary>
    public class ScalableImageSource
    {
        public ImageSource Small { get; set; }

        public ImageSource Large { get; set; }

        public ImageSource GetImage(double size) => size <= 16 || Large == null ? Small ?? Large : Large;
    }
}
