/*
 * Adds paging, sorting and retry helpers over LINQ queries and WCF Data Services contexts. The
 * paging methods gather every page into an in-memory list, OrderBy turns a property lambda into an
 * $orderby option through GetMemberInfo, and the Try methods loop on an operation, passing each
 * exception to a callback whose true result means try again and false means give up with an empty
 * or default result.
 */
using System;
using System.Collections.Generic;
using System.Data.Services.Client;
using System.Linq.Expressions;
using System.Linq;

namespace ZALNERO.Atlas.Adapter
{
    public static class QueryExtensions
    {
        /// <summary>
        /// Reads the count once, then fetches pages of 100 with Skip and Take; the do-while always
        /// runs one query, even when count is 0. For a count of 250, index goes 0, 100, 200, giving
        /// three pages.
        /// </summary>
        public static IEnumerable<T> AllItems<T>(this IQueryable<T> query)
        {
            var index = 0;
            var count = query.Count();
            var itemsList = new List<T>();
            do
            {
                itemsList.AddRange(query.Skip(index).Take(100));
                index += 100;
            } while (index < count);
            return itemsList;
        }

        public static IQueryable<T> TakeAll<T>(this DataServiceContext context, IQueryable<T> query)
        {
            var itemsList = new List<T>();
            // Needs a DataServiceQuery, else the cast throws; each response holds one server page,
            // and GetContinuation is non-null while more pages remain.
            var response = (QueryOperationResponse<T>)((DataServiceQuery<T>)query).Execute();
            DataServiceQueryContinuation<T> continuation = null;
            do
            {
                if (continuation != null)
                {
                    response = context.Execute<T>(continuation);
                }

                itemsList.AddRange(response);
                continuation = response.GetContinuation();
            } while (continuation != null);
            // The result wraps the gathered list, so further LINQ on it runs in memory rather than
            // on the service.
            return itemsList.AsQueryable();
        }

        /// <summary>
        /// Builds "$orderby=Path asc" or "desc" from the navigation path of the property. p =&gt;
        /// p.Name gives "Name asc", and s =&gt; s.Patient.Name gives "Patient/Name asc".
        /// </summary>
        public static IQueryable<T> OrderBy<T>(this IQueryable<T> query, Expression<Func<T, object>> sortProperty, bool ascending)
        {
            var member = GetMemberInfo(sortProperty);
            var propertyName = member.Member.Name;
            // Walks outward from the last member to the lambda parameter, prefixing each parent: s
            // => s.Patient.Address.City becomes Patient/Address/City.
            for (var parent = member.Expression as MemberExpression; parent != null; parent = parent.Expression as MemberExpression)
                propertyName = parent.Member.Name + "/" + propertyName;
            return ((DataServiceQuery<T>)query).AddQueryOption("$orderby", propertyName + (ascending ? " asc" : " desc"));
        }

        public static IList<T> TryToList<T>(this IQueryable<T> query, Func<Exception, bool> failAction)
        {
            while (true)
            {
                try
                {
                    return query.ToList();
                }
                catch (Exception ex)
                {
                    // Pauses an attached debugger on each failure before asking failAction.
                    if (System.Diagnostics.Debugger.IsAttached)
                    {
                        System.Diagnostics.Debugger.Break();
                    }
                    if (!failAction.Invoke(ex)) return new List<T>();
                }
            }
        }

        public static T TryFirstOrDefault<T>(this IQueryable<T> query, Func<Exception, bool> failAction)
        {
            while (true)
            {
                try
                {
                    return query.FirstOrDefault();
                }
                catch (Exception ex)
                {
                    // default(T) is also what an empty result gives, so callers cannot tell giving
                    // up from no match.
                    if (!failAction.Invoke(ex)) return default(T);
                }
            }
        }

        public static void TryLoadProperty(this DataServiceContext context, object entity, string propertyName, Func<Exception, bool> failAction = null)
        {
            // A null entity is skipped silently. On a retry the whole property is loaded again
            // from its first page.
            if (entity == null) return;
            while (true)
            {
                try
                {
                    DataServiceQueryContinuation continuation = context.LoadProperty(entity, propertyName).GetContinuation();
                    while (continuation != null)
                    {
                        continuation = context.LoadProperty(entity, propertyName, continuation).GetContinuation();
                    }
                    return;
                }
                catch (Exception ex)
                {
                    // Without a failAction, the first error ends the call unreported.
                    if (failAction == null) return;
                    if (!failAction.Invoke(ex)) return;
                }
            }
        }

        public static DataServiceResponse TrySaveChanges(this DataServiceContext context, Func<Exception, bool> failAction)
        {
            while (true)
            {
                try
                {
                    return context.SaveChanges();
                }
                catch (Exception ex)
                {
                    // Giving up returns null rather than a response.
                    if (!failAction.Invoke(ex)) return null;
                }
            }
        }

        public static void TryRepeat(this Action action, Func<Exception, bool> failAction)
        {
            while (true)
            {
                try
                {
                    action.Invoke();
                    return;
                }
                catch (Exception ex)
                {
                    if (!failAction.Invoke(ex)) return;
                }
            }
        }

        public static void TryWait(this Action action, Func<Exception, bool> failAction, TimeSpan timespan)
        {
            while (true)
            {
                try
                {
                    // Runs the action on a thread-pool thread and waits up to timespan; the
                    // running call is not stopped on timeout, so a retry starts another
                    // invocation.
                    if (!action.BeginInvoke(null, null).AsyncWaitHandle.WaitOne(timespan))
                    {
                        throw new TimeoutException("Timeout occurred.");
                    }
                    return;
                }
                catch (Exception ex)
                {
                    if (!failAction.Invoke(ex)) return;
                }
            }
        }

        private static MemberExpression GetMemberInfo(Expression method)
        {
            var lambda = method as LambdaExpression;
            if (lambda == null)
                throw new ArgumentNullException("method");

            MemberExpression memberExpr = null;

            switch (lambda.Body.NodeType)
            {
                // Convert appears when a value-type property is boxed to object, as in p => p.Age
                // for an int; its operand is the member access.
                case ExpressionType.Convert:
                    memberExpr = ((UnaryExpression)lambda.Body).Operand as MemberExpression;
                    break;
                case ExpressionType.MemberAccess:
                    memberExpr = lambda.Body as MemberExpression;
                    break;
            }

            if (memberExpr == null)
                throw new ArgumentException("Method - expected property");

            return memberExpr;
        }
    }
}
