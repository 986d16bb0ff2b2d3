namespace Cyverex.CommonUI
{
    using System;
    using System.ComponentModel;
    using System.Linq.Expressions;

    /// <summary>
    /// Base of the view models: raises PropertyChanged for the names given; no name (or an empty one) means
    /// every property changed.
    /// </summary>
    public class VMBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public void Notify(params string[] propertyNames)
        {
            if (propertyNames == null || propertyNames.Length == 0)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(string.Empty));
                return;
            }

            foreach (var name in propertyNames)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
            }
        }

        public void Notify<T>(Expression<Func<T>> property)
        {
            var body = property.Body is UnaryExpression unary ? unary.Operand : property.Body;
            Notify(((MemberExpression)body).Member.Name);
        }
    }
}
