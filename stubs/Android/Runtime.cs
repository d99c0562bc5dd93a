// Stand-in of the Java bridge of Mono.Android: Java.Lang.Object and friends, Android.Runtime helpers.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Java.Lang
{
	public interface ICharSequence
	{
		string ToString();
	}

	public class Object : IDisposable
	{
		public Object() { }
		protected Object(IntPtr handle, Android.Runtime.JniHandleOwnership transfer) { }

		/// <summary>
		/// Always IntPtr.Zero in this stub, since there is no Java peer; in Mono.Android a live
		/// object's Handle is its JNI reference.
		/// </summary>
		public IntPtr Handle => IntPtr.Zero;
		public Class Class => Class.FromType(GetType());

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		protected virtual void Dispose(bool disposing) { }

		public static implicit operator Object(string value) => value == null ? null : new String(value);
		public static explicit operator string(Object value) => value?.ToString();
	}

	public sealed class String : Object, ICharSequence
	{
		readonly string value;
		public String(string value) { this.value = value; }
		public override string ToString() => value;
		public override bool Equals(object obj) => obj is String s && s.value == value;
		public override int GetHashCode() => value.GetHashCode();
	}

	/// <summary>Java class names of managed types: [Register]/[Activity]/[Service] names, else the package-lowercased name.</summary>
	public sealed class Class : Object
	{
		static readonly Dictionary<string, Type> types = new Dictionary<string, Type>();

		public Type Type { get; }
		public string Name { get; }

		Class(Type type, string name)
		{
			Type = type;
			Name = name;
		}

		public static Class FromType(Type type)
		{
			// Types without a Register, Activity or Service name get their lowercased namespace as
			// package here; Mono.Android by default gives such types a hash-based package name.
			string name = type.GetCustomAttributes(true).Select(a => a switch
			{
				Android.Runtime.RegisterAttribute r => r.Name,
				Android.App.ActivityAttribute a1 => a1.Name,
				Android.App.ServiceAttribute s => s.Name,
				_ => null,
			}).FirstOrDefault(n => n != null) ?? (type.Namespace ?? "").ToLowerInvariant() + "." + type.Name;
			lock (types)
			{
				types[name] = type;
			}
			return new Class(type, name);
		}

		/// <summary>
		/// Only managed types are searched, first the names FromType has recorded and then every
		/// loaded type; Java's Class.forName asks the class loader for Java classes.
		/// </summary>
		public static Class ForName(string name)
		{
			lock (types)
			{
				if (types.TryGetValue(name, out var type))
				{
					return new Class(type, name);
				}
			}
			foreach (var type in AppDomain.CurrentDomain.GetAssemblies().SelectMany(SafeTypes))
			{
				if (FromType(type).Name == name)
				{
					return new Class(type, name);
				}
			}
			throw new ClassNotFoundException(name);
		}

		internal static IEnumerable<Type> SafeTypes(Assembly assembly)
		{
			try
			{
				return assembly.GetTypes();
			}
			catch (ReflectionTypeLoadException e)
			{
				return e.Types.Where(t => t != null);
			}
		}

		public override string ToString() => "class " + Name;
	}

	public class ClassLoader : Object { }

	public class Throwable : System.Exception
	{
		public Throwable() { }
		public Throwable(string message) : base(message) { }
	}

	public class Exception : Throwable
	{
		public Exception() { }
		public Exception(string message) : base(message) { }
	}

	public class RuntimeException : Exception
	{
		public RuntimeException() { }
		public RuntimeException(string message) : base(message) { }
	}

	public class SecurityException : RuntimeException
	{
		public SecurityException(string message) : base(message) { }
	}

	public class IllegalArgumentException : RuntimeException
	{
		public IllegalArgumentException(string message) : base(message) { }
	}

	public class IllegalStateException : RuntimeException
	{
		public IllegalStateException(string message) : base(message) { }
	}

	public class ClassNotFoundException : Exception
	{
		public ClassNotFoundException(string message) : base(message) { }
	}
}

namespace Java.Util.Concurrent
{
	public class CancellationException : Java.Lang.IllegalStateException
	{
		public CancellationException(string message) : base(message) { }
	}
}

// Kept so that the namespace the app's usings name exists.
namespace Java.Interop
{
	[AttributeUsage(AttributeTargets.Method)]
	public sealed class ExportAttribute : Attribute
	{
		public ExportAttribute(string name) { }
	}
}

namespace Android.Runtime
{
	public enum JniHandleOwnership
	{
		DoNotTransfer = 0,
		TransferLocalRef = 1,
		TransferGlobalRef = 2,
	}

	[AttributeUsage(AttributeTargets.Parameter | AttributeTargets.ReturnValue | AttributeTargets.Property)]
	public sealed class GeneratedEnumAttribute : Attribute { }

	[AttributeUsage(AttributeTargets.Class | AttributeTargets.Interface)]
	public sealed class RegisterAttribute : Attribute
	{
		public RegisterAttribute(string name) { Name = name; }
		public string Name { get; }
	}

	/// <summary>Names the generated Resource class of an assembly, as the Xamarin build writes it.</summary>
	[AttributeUsage(AttributeTargets.Assembly)]
	public sealed class ResourceDesignerAttribute : Attribute
	{
		public ResourceDesignerAttribute(string fullName) { FullName = fullName; }
		public string FullName { get; }
		public bool IsApplication { get; set; }
	}

	public static class Extensions
	{
		/// <summary>
		/// A plain managed cast here, which throws InvalidCastException when the object is not a T;
		/// Mono.Android's JavaCast checks the Java type and can return a wrapper instead.
		/// </summary>
		public static T JavaCast<T>(this object instance) where T : class => (T)instance;
	}

	/// <summary>Stream of a Java InputStream: reads block, IsDataAvailable tells whether a read would.</summary>
	public class InputStreamInvoker : Stream
	{
		readonly Func<byte[], int, int, int> read;
		readonly Func<bool> available;

		public InputStreamInvoker(Func<byte[], int, int, int> read, Func<bool> available)
		{
			this.read = read;
			this.available = available;
		}

		public bool IsDataAvailable() => available();
		public override bool CanRead => true;
		public override bool CanSeek => false;
		public override bool CanWrite => false;
		public override long Length => throw new NotSupportedException();
		public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
		public override void Flush() { }
		public override int Read(byte[] buffer, int offset, int count) => read(buffer, offset, count);
		public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
		public override void SetLength(long value) => throw new NotSupportedException();
		public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
	}
}
