/*
 * Uses reflection to reach the CryptoHelpers type in the assembly from MasterXml.DetouredAssembly
 * and call its public static generic CreateFromName for a caller-chosen type. The type and the
 * method are looked up on first use, under one shared lock object, and then cached in static
 * fields. The method lookup depends on OriginalType, so it resolves the type first.
 */
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using CalveLix.Detours;

namespace CalveLix.Security.Cryptography.Xml.Detours {
    internal class CpCryptoHelpers {
        static private object _internalSyncObject;
        static private Type _originalType;

        static private object InternalSyncObject {
            get {
                if(_internalSyncObject!=null) return _internalSyncObject;
                var o = new object();
                // Stores o only if the field is still null, so threads that race here all return
                // the same lock object.
                Interlocked.CompareExchange(ref _internalSyncObject, o, null);
                return _internalSyncObject;
            }
        }

        static internal Type OriginalType {
            get {
                if(_originalType != null) return _originalType;
                lock(InternalSyncObject) {
                    Assembly asm = MasterXml.DetouredAssembly;
                    // Passing true makes a missing type throw instead of caching null.
                    _originalType = asm.GetType("System.Security.Cryptography.Xml.CryptoHelpers",true);
                    Thread.MemoryBarrier();
                }
                return _originalType;
            }
        }

        static private MethodInfo _getCreateFromNameMethod;

        static private MethodInfo GetCreateFromNameMethod {
            get {
                if (_getCreateFromNameMethod != null) return _getCreateFromNameMethod;
                lock (InternalSyncObject) {
                    // A thread that saw null before taking the lock runs this lookup again and
                    // overwrites the field with the same method.
                    _getCreateFromNameMethod = OriginalType.GetMethod("CreateFromName",
                        BindingFlags.Static | BindingFlags.Public);
                    if (_getCreateFromNameMethod == null) throw new Exception("Can not find CreateFromName method");
                    Thread.MemoryBarrier();
                }
                return _getCreateFromNameMethod;
            }
        }
        static internal T CreateFromName<T>(string name) where T:class{
            // Closes the cached method over T on each call; the result is cast to T.
            MethodInfo mi = GetCreateFromNameMethod.MakeGenericMethod(new Type[] { typeof(T) });
            return (T)mi.Invoke(null, new object[] { name });
        }
    }
}
