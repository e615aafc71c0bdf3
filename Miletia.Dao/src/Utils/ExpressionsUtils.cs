/*
 * Turns a lambda such as () => order.Customer.Name into the dotted property path "Customer.Name".
 * GetPropertyFullName removes the Convert node that wraps a value-type property boxed to object.
 * GetPropertyName then recurses toward the root, adding one "name." segment per property. Finally
 * the trailing dot is trimmed.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Reflection;

namespace Miletia.Dao.Utils
{
    /// <summary>
    /// Several expression's related utils
    /// </summary>
    public static class ExpressionsUtils
    {
        /// <summary>
        /// Gets the full name of a property expression.
        /// </summary>
        /// <param name="expr">The expression.</param>
        /// <returns>The full name of the property (ej: User.Alias).</returns>
        /// <exception cref="System.ArgumentException">Invalid property expression</exception>
        public static string GetPropertyFullName(Expression<Func<object>> expr)
        {
            MemberExpression propRef = expr.Body as MemberExpression;
            if (propRef == null)
            {
                propRef = (expr.Body as UnaryExpression).Operand as MemberExpression;
            }
            if (propRef == null)
            {
                throw new ArgumentException("Invalid property expression");
            }

            string retVal = GetPropertyName(propRef);
            if (retVal.EndsWith("."))
            {
                retVal = retVal.Remove(retVal.Length - 1);
            }
            return retVal;
        }

        private static string GetPropertyName(Expression expr)
        {
            string retVal = String.Empty;

            MemberExpression propertyExpr = expr as MemberExpression;
            // Only property members add a segment. A field, such as a captured local variable,
            // contributes an empty string and stops the walk, which is why order adds nothing in
            // the example above.
            if (propertyExpr != null && propertyExpr.Member.MemberType == MemberTypes.Property)
            {
                if (propertyExpr.Expression != null)
                {
                    retVal += GetPropertyName(propertyExpr.Expression);
                }
                retVal += propertyExpr.Member.Name + ".";
            }

            if (propertyExpr == null)
            {
                MethodCallExpression methodCall = expr as MethodCallExpression;
                if (methodCall != null)
                {
                    // An instance call such as an indexer passes through to its target, so
                    // order.Items[0].Name gives "Items.Name". Static and extension calls have no
                    // Object and add nothing, and call arguments are never visited.
                    if (methodCall.Object != null)
                    {
                        retVal += GetPropertyName(methodCall.Object);
                    }
                }
            }

            return retVal;
        }
    }
}
