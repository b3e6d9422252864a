/*
 * Reports the document open in a running application by reaching that application's COM automation
 * object and reading its members through late-bound C# dynamic call sites. CheckForProcess matches
 * applications by process name. GetDocumentInfo takes the active COM object and reads a member
 * from it. It then reads a second member from that result and builds a DocumentInfo from the
 * second value. Before each read the value is passed through a static helper on
 * ReflectionDynamicWrapperExtension. Call sites are created lazily and kept in static
 * CallSiteCache fields shared by every instance, and the COM object is released in a finally block
 * whether the read succeeds, returns null or throws.
 */
using Finkit.ManicTime.Common.Win32.COM;
using ManicTime;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using ManicTime.Client.Tracker.Win.EventTracking.Publishers.ApplicationTracking.Handlers.DocumentTracking;
using Microsoft.CSharp.RuntimeBinder;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Plugins.Visio
{
    [DocumentRetreiver(DocumentCacheOption = DocumentCacheOption.CacheUntilAppChanges)]
    public class VisioRetriever : DocumentRetreiverBase
    {
        readonly Dictionary<string, DocumentInfo> cache = new Dictionary<string, DocumentInfo>();

        /// <summary>
        /// Returns true only when the process name equals a table string, compared ordinally and
        /// ignoring case.
        /// </summary>
        protected override bool CheckForProcess(ApplicationInfo application) => string.Equals(application.ProcessName, StringTable.GetString(13317), StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Returns null when a static string test on the second member's value is true; otherwise
        /// fills all three DocumentInfo fields.
        /// </summary>
        protected override DocumentInfo GetDocumentInfo(ApplicationInfo application)
        {
            object visioApp = null;
            try
            {
                // visioApp is assigned here so the finally block can release it; if this call
                // throws, visioApp stays null and the release is skipped.
                visioApp = MarshalEx.GetActiveObject(StringTable.GetString(13339));

                // Each site is built on the first call that reaches it and reused afterwards, so
                // StringTable lookups and binder setup happen once per process.
                CallSiteCache.GetActiveSite ??= CreateGetMemberSite(13357);
                CallSiteCache.InvokeWrapperSite ??= CreateStaticInvokeSite(13372);
                // The inner call runs first: a static method on ReflectionDynamicWrapperExtension
                // wraps visioApp, and the member named by table id 13357 is then read from the
                // wrapped object.
                object activeDocument = CallSiteCache.GetActiveSite.Target(CallSiteCache.GetActiveSite,
                    CallSiteCache.InvokeWrapperSite.Target(CallSiteCache.InvokeWrapperSite, typeof(ReflectionDynamicWrapperExtension), visioApp));

                // Same wrap-then-read pattern applied to activeDocument, with its own pair of
                // sites, because each CallSite caches bindings for the calls made through it.
                CallSiteCache.GetSecondSite ??= CreateGetMemberSite(13361);
                CallSiteCache.InvokeSecondSite ??= CreateStaticInvokeSite(13372);
                object path = CallSiteCache.GetSecondSite.Target(CallSiteCache.GetSecondSite,
                    CallSiteCache.InvokeSecondSite.Target(CallSiteCache.InvokeSecondSite, typeof(ReflectionDynamicWrapperExtension), activeDocument));

                CallSiteCache.UnaryBoolSite ??= CreateIsTrueSite();
                CallSiteCache.InvokeStringSite ??= CreateStaticInvokeSite(13386);
                // A static string method takes the value as a dynamic argument, and its dynamic
                // result is turned into a bool by the IsTrue site, since a dynamic value cannot be
                // tested directly in an if.
                if (CallSiteCache.UnaryBoolSite.Target(CallSiteCache.UnaryBoolSite,
                    CallSiteCache.InvokeStringSite.Target(CallSiteCache.InvokeStringSite, typeof(string), path)))
                {
                    return null;
                }

                // Two conversion sites are built identically but kept apart, so each caches
                // bindings only for its own call.
                CallSiteCache.ConvertToStringSite ??= CreateConvertToStringSite();
                CallSiteCache.InvokePathSite ??= CreateStaticInvokeSite(13400);
                CallSiteCache.ConvertDocumentSite ??= CreateConvertToStringSite();
                // DocumentGroupName is a static Path method applied to the value, DocumentName is
                // the value itself converted to string, and DocumentType is a fixed table string.
                return new DocumentInfo()
                {
                    DocumentGroupName = CallSiteCache.ConvertToStringSite.Target(CallSiteCache.ConvertToStringSite,
                        CallSiteCache.InvokePathSite.Target(CallSiteCache.InvokePathSite, typeof(Path), path)),
                    DocumentName = CallSiteCache.ConvertDocumentSite.Target(CallSiteCache.ConvertDocumentSite, path),
                    DocumentType = StringTable.GetString(13396)
                };
            }
            finally
            {
                CallSiteCache.UnaryFinallySite ??= CreateIsTrueSite();
                // The inequality with null is bound dynamically, so the second argument is marked
                // Constant and the result goes through a separate IsTrue site.
                CallSiteCache.BinaryOperationSite ??= CallSite<Func<CallSite, object, object, object>>.Create(
                    Binder.BinaryOperation(CSharpBinderFlags.None, ExpressionType.NotEqual, typeof(VisioRetriever),
                        new[] { DynamicArgument(), CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.Constant, null) }));
                if (CallSiteCache.UnaryFinallySite.Target(CallSiteCache.UnaryFinallySite,
                    CallSiteCache.BinaryOperationSite.Target(CallSiteCache.BinaryOperationSite, visioApp, null)))
                {
                    // An Action site with ResultDiscarded calls a static Marshal method, named by
                    // table id 13412, on visioApp and ignores its return value.
                    CallSiteCache.ReleaseComSite ??= CallSite<Action<CallSite, Type, object>>.Create(
                        Binder.InvokeMember(CSharpBinderFlags.ResultDiscarded, StringTable.GetString(13412), null, typeof(VisioRetriever),
                            new[] { StaticTypeArgument(), DynamicArgument() }));
                    CallSiteCache.ReleaseComSite.Target(CallSiteCache.ReleaseComSite, typeof(Marshal), visioApp);
                }
            }
        }

        /// <summary>
        /// Argument info without flags, so the binder uses the argument's runtime type.
        /// </summary>
        static CSharpArgumentInfo DynamicArgument() => CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.None, null);

        /// <summary>
        /// Marks the first argument as a compile-time static type, such as typeof(Path), so the
        /// call binds to a static member of that type.
        /// </summary>
        static CSharpArgumentInfo StaticTypeArgument() =>
            CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.UseCompileTimeType | CSharpArgumentInfoFlags.IsStaticType, null);

        /// <summary>
        /// Builds a site that calls the static method named by the table entry on a given type,
        /// passing one dynamically typed argument.
        /// </summary>
        static CallSite<Func<CallSite, Type, object, object>> CreateStaticInvokeSite(int nameId) =>
            CallSite<Func<CallSite, Type, object, object>>.Create(
                Binder.InvokeMember(CSharpBinderFlags.None, StringTable.GetString(nameId), null, typeof(VisioRetriever),
                    new[] { StaticTypeArgument(), DynamicArgument() }));

        static CallSite<Func<CallSite, object, object>> CreateGetMemberSite(int nameId) =>
            CallSite<Func<CallSite, object, object>>.Create(
                Binder.GetMember(CSharpBinderFlags.None, StringTable.GetString(nameId), typeof(VisioRetriever),
                    new[] { DynamicArgument() }));

        /// <summary>
        /// Converts a dynamic result to bool, as needed for an if condition.
        /// </summary>
        static CallSite<Func<CallSite, object, bool>> CreateIsTrueSite() =>
            CallSite<Func<CallSite, object, bool>>.Create(
                Binder.UnaryOperation(CSharpBinderFlags.None, ExpressionType.IsTrue, typeof(VisioRetriever),
                    new[] { DynamicArgument() }));

        static CallSite<Func<CallSite, object, string>> CreateConvertToStringSite() =>
            CallSite<Func<CallSite, object, string>>.Create(
                Binder.Convert(CSharpBinderFlags.None, typeof(string), typeof(VisioRetriever)));

        /// <summary>
        /// The fields are static, so every site lives for the whole process and is shared by all
        /// instances; each stays null until its first use.
        /// </summary>
        static class CallSiteCache
        {
            public static CallSite<Func<CallSite, Type, object, object>> InvokeWrapperSite;
            public static CallSite<Func<CallSite, object, object>> GetActiveSite;
            public static CallSite<Func<CallSite, Type, object, object>> InvokeSecondSite;
            public static CallSite<Func<CallSite, object, object>> GetSecondSite;
            public static CallSite<Func<CallSite, Type, object, object>> InvokeStringSite;
            public static CallSite<Func<CallSite, object, bool>> UnaryBoolSite;
            public static CallSite<Func<CallSite, Type, object, object>> InvokePathSite;
            public static CallSite<Func<CallSite, object, string>> ConvertToStringSite;
            public static CallSite<Func<CallSite, object, string>> ConvertDocumentSite;
            public static CallSite<Func<CallSite, object, object, object>> BinaryOperationSite;
            public static CallSite<Func<CallSite, object, bool>> UnaryFinallySite;
            public static CallSite<Action<CallSite, Type, object>> ReleaseComSite;
        }
    }
}
