/*
 * Lets callers ask an IAlterableObject whether a property changed by naming it with a lambda such
 * as x => x.Name instead of a string. The lambda body is reduced to its member name, which is
 * passed to the string overload of IsChanged.
 */
using InstallerUI.ViewModel;
using System;
using System.Linq.Expressions;

namespace InstallerUI.Extensions
{
    internal static class ViewModelExtensions
    {
        public static bool IsChanged<TObject>(this TObject instance, Expression<Func<TObject, object>> expression)
            where TObject : IAlterableObject
        {
            var propertyName = GetPropertyName(expression);
            return instance.IsChanged(propertyName);
        }

        private static string GetPropertyName<TObject>(Expression<Func<TObject, object>> expression)
        {
            MemberExpression memberExpression;
            // A value-type property boxed to object arrives as a Convert node wrapping the member
            // access, as in x => x.Count; a reference-type property is a bare MemberAccess. Any
            // other body throws ArgumentOutOfRangeException.
            switch (expression.Body.NodeType)
            {
                case ExpressionType.Convert:
                    {
                        var unaryExpression = (UnaryExpression)expression.Body;
                        memberExpression = (MemberExpression)unaryExpression.Operand;
                        break;
                    }
                case ExpressionType.MemberAccess:
                    {
                        memberExpression = (MemberExpression)expression.Body;
                        break;
                    }
                default:
                    throw new ArgumentOutOfRangeException(nameof(expression));
            }
            return memberExpression.Member.Name;
        }
    }
}
