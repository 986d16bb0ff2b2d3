/*
 * Provides HRESULT constants, checks that turn zero, false or null results into E_FAIL exceptions,
 * and the kernel32 GlobalLock and GlobalUnlock imports. Generic helpers copy arrays of structs or
 * Unicode strings to and from CoTaskMem blocks, choosing a per-element marshaler by UnmanagedType.
 */
using System;
using System.Runtime.InteropServices;

namespace Cyverex.CommonUI.CommonDialogs
{
	public static class WinError
	{
		public const int S_OK = 0;
		public const int S_FALSE = 1;
		public const int E_FAIL = unchecked((int)0x80004005);
		public const int E_INVALIDARG = unchecked((int)0x80070057);
		public const int E_OUTOFMEMORY = unchecked((int)0x8007000E);
		public const int STRSAFE_E_INSUFFICIENT_BUFFER = unchecked((int)0x8007007A);

		public const uint SEVERITY_SUCCESS = 0;
		public const uint SEVERITY_ERROR = 1;

		/// <summary>
		/// Packs severity into bit 31, facility into bits 16 and up, and the code into the low
		/// bits. For example, sev 1, fac 7 and code 0x57 give 0x80070057, which equals
		/// E_INVALIDARG.
		/// </summary>
		public static int MAKE_HRESULT(uint sev, uint fac, uint code)
		{
			return (int)((sev << 31) | (fac << 16) | (code));
		}
	}

	public static class MiscUtils
	{
		/// <summary>
		/// Each overload treats null, zero or false as failure and throws the exception that
		/// Marshal maps to E_FAIL.
		/// </summary>
		public static void CheckFail(IntPtr result)
		{
			if (result.Equals(IntPtr.Zero))
				Marshal.ThrowExceptionForHR(WinError.E_FAIL);
		}

		public static void CheckFail(int result)
		{
			if (result == 0)
				Marshal.ThrowExceptionForHR(WinError.E_FAIL);
		}

		public static void CheckFail(bool result)
		{
			if (result == false)
				Marshal.ThrowExceptionForHR(WinError.E_FAIL);
		}
	}

	public static class MarshalUtils
	{
		[DllImport("kernel32.dll")]
		public static extern IntPtr GlobalLock(IntPtr hMem);

		[DllImport("kernel32.dll")]
		public static extern bool GlobalUnlock(IntPtr hMem);

		/// <summary>
		/// Element idx lives at ptr + ElemSize * idx. Get accepts Struct only for value types and
		/// LPWStr only for string, and throws InvalidOperationException for anything else.
		/// </summary>
		private abstract class ArrayElementMarshaler<T>
		{
			public abstract int ElemSize { get; }
			public abstract void FreeElem(IntPtr ptr, int idx);
			public abstract void WriteElem(IntPtr ptr, int idx, T elem);
			public abstract T ReadElem(IntPtr ptr, int idx);
			protected IntPtr GetElemPtr(IntPtr ptr, int idx)
			{
				return new IntPtr(ptr.ToInt64() + (ElemSize * idx));
			}

			public static ArrayElementMarshaler<T> Get(UnmanagedType type)
			{
				switch (type)
				{
					case UnmanagedType.Struct:
						if (!typeof(T).IsValueType) throw new InvalidOperationException();
						// The struct implementation is built through reflection because its struct
						// constraint cannot be met by the unconstrained T here.
						return (ArrayElementMarshaler<T>)Activator.CreateInstance(typeof(StructArrayElementMarshaler<>).MakeGenericType(typeof(T)));

					case UnmanagedType.LPWStr:
						if (!typeof(T).Equals(typeof(string))) throw new InvalidOperationException();
						return (ArrayElementMarshaler<T>)(object)new LPWStrArrayElementMarshaler();

					default:
						throw new InvalidOperationException();
				}
			}
		}

		private class StructArrayElementMarshaler<T> : ArrayElementMarshaler<T>
			where T : struct
		{
			public override int ElemSize { get { return Marshal.SizeOf(typeof(T)); } }
			public override void FreeElem(IntPtr ptr, int idx)
			{
				Marshal.DestroyStructure(GetElemPtr(ptr, idx), typeof(T));
			}

			public override void WriteElem(IntPtr ptr, int idx, T elem)
			{
				// Passing false means any old contents of the slot are not freed here. Releasing
				// them is FreeElem's job.
				Marshal.StructureToPtr(elem, GetElemPtr(ptr, idx), false);
			}

			public override T ReadElem(IntPtr ptr, int idx)
			{
				return PtrToStructure<T>(GetElemPtr(ptr, idx));
			}
		}

		/// <summary>
		/// Each slot holds a pointer to its own CoTaskMem Unicode string. FreeElem frees that
		/// string, not the slot.
		/// </summary>
		private class LPWStrArrayElementMarshaler : ArrayElementMarshaler<string>
		{
			public override int ElemSize { get { return IntPtr.Size; } }
			public override void FreeElem(IntPtr ptr, int idx)
			{
				Marshal.FreeCoTaskMem(Marshal.ReadIntPtr(GetElemPtr(ptr, idx)));
			}

			public override void WriteElem(IntPtr ptr, int idx, string elem)
			{
				Marshal.WriteIntPtr(GetElemPtr(ptr, idx), Marshal.StringToCoTaskMemUni(elem));
			}
			public override string ReadElem(IntPtr ptr, int idx)
			{
				return Marshal.PtrToStringUni(Marshal.ReadIntPtr(GetElemPtr(ptr, idx)));
			}
		}

		/// <summary>
		/// Frees any existing block first, using the old size to release each element and then the
		/// block. ptr and size must therefore be Zero or describe a block made here. A null array
		/// leaves Zero and 0. For example, two strings on 64-bit give a 16-byte block plus two
		/// string allocations.
		/// </summary>
		public static void ArrayToPtr<T>(T[] array, UnmanagedType type, ref IntPtr ptr, ref int size)
		{
			var marshaler = ArrayElementMarshaler<T>.Get(type);
			if (!ptr.Equals(IntPtr.Zero))
			{
				for (int i = 0; i < size; i++)
				{
					marshaler.FreeElem(ptr, i);
				}
				Marshal.FreeCoTaskMem(ptr);
			}
			if (array == null)
			{
				ptr = IntPtr.Zero;
				size = 0;
			}
			else
			{
				size = array.Length;
				ptr = Marshal.AllocCoTaskMem(marshaler.ElemSize * size);
				for (int i = 0; i < size; i++)
				{
					marshaler.WriteElem(ptr, i, array[i]);
				}
			}
		}


		/// <summary>
		/// Converts size through int so the uint-sized native count fields can share the int
		/// version.
		/// </summary>
		public static void ArrayToPtr<T>(T[] array, UnmanagedType type, ref IntPtr ptr, ref uint size)
		{
			int i = (int)size;
			ArrayToPtr<T>(array, type, ref ptr, ref i);
			size = (uint)i;
		}

		/// <summary>
		/// Returns null for a null pointer. Otherwise reads size elements without freeing anything.
		/// </summary>
		public static T[] PtrToArray<T>(UnmanagedType type, IntPtr ptr, int size)
		{
			if (ptr.Equals(IntPtr.Zero))
				return null;

			T[] result = new T[size];
			var marshaler = ArrayElementMarshaler<T>.Get(type);
			for (int i = 0; i < size; i++)
			{
				result[i] = marshaler.ReadElem(ptr, i);
			}
			return result;
		}

		public static T[] PtrToArray<T>(UnmanagedType type, IntPtr ptr, uint size)
		{
			return PtrToArray<T>(type, ptr, (int)size);
		}

		public static T PtrToStructure<T>(IntPtr addr)
			where T : struct
		{
			return (T)Marshal.PtrToStructure(addr, typeof(T));
		}
	}
}
