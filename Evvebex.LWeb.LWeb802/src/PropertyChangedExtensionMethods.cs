/*
 * Sets a backing field and raises PropertyChanged only when the value really changes, and returns
 * whether it changed. The caller passes a lambda such as () => this.Prop, whose member name
 * becomes the event's property name. The sender is recovered by compiling and running the lambda's
 * target expression.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq.Expressions;

namespace Evvebex.LWeb.LWeb802
{
    public static class PropertyChangedExtensionMethods
    {
        public static bool ChangeAndNotify<T>(this PropertyChangedEventHandler handler, ref T field, T value, Expression<Func<T>> memberExpression)
        {                          
            if (memberExpression == null)
            {
                throw new ArgumentNullException("memberExpression");
            }
            var body = memberExpression.Body as MemberExpression;
            if (body == null)
            {
                throw new ArgumentException("Lambda must return a property.");
            }
            // An equal value returns false before the field is touched, and no event fires.
            if (EqualityComparer<T>.Default.Equals(field, value))
            {
                return false;   
            }
            field = value;
            // For () => this.Prop the compiler stores this as a constant node; any other target,
            // such as a captured local, still sets the field but raises no event.
            var vmExpression = body.Expression as ConstantExpression;
            if (vmExpression != null)
            {
                LambdaExpression lambda = Expression.Lambda(vmExpression, new ParameterExpression[0]);
                Delegate vmFunc = lambda.Compile();
                object sender = vmFunc.DynamicInvoke();
                if (handler != null)
                {
                    handler(
                        sender,
                        new PropertyChangedEventArgs(body.Member.Name));
                }
            }
            return true;
        }     
    }  
}
