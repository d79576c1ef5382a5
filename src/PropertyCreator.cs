/*
 * Does the file work behind each property: a property is one .ps file holding an XML document,
 * written as UTF-16 bytes. The create, load, delete, set and get methods open the file with a
 * chosen sharing mode and use a Retry object to try again when another open holds it, so
 * concurrent processes take turns. Parse failures are also retried. On the last attempts, writers
 * delete or recreate a damaged file, while readers throw instead. Security and access errors, and
 * other IO errors, end the call with null or false, mostly after a warning is logged.
 */
using VALVAVEL.Core.Diagnostics.LoggingV4;
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security;
using System.Text;
using System.Threading;
using System.Xml;
using System.Xml.Linq;

namespace Lannetra.Components.PropertyStore
{
	internal static class PropertyCreator
	{
		/// <summary>
		/// Set from the PropertyStore.Debug.Delay app setting. It stays 0 when the setting is
		/// missing or is not an integer, which turns DebugDelay off.
		/// </summary>
		static readonly private int DebugDelayInMilliseconds;
		/// <summary>
		/// Counts attempts for the do-while loops. Each test of the loop condition sleeps a random
		/// 8 to 79 ms, then allows another attempt only while fewer than 16 have been made, so a
		/// loop runs at most 16 attempts. A continue inside a loop also goes through this test.
		/// </summary>
		internal class Retry
		{
			const int MaxRetry = 16;
			const int MaxDelay = 80;
			private int _count = 0;

			public static implicit operator bool(Retry retry)
			{
				Thread.Sleep(new Random().Next(8, MaxDelay));
				return (++retry._count) < MaxRetry;
			}

			/// <summary>
			/// True on attempts 15 and 16, when _count is 14 or more. Callers use it to act on a
			/// damaged file before the retries run out.
			/// </summary>
			public bool IsNextToLastRetry()
			{
				return _count + 2 >= MaxRetry;
			}
		};

		private enum HResult
		{
			ERROR_SHARING_VIOLATION = unchecked((int)0x80070020),
			// What .NET on Linux gives when another open holds the file's lock.
			EWOULDBLOCK = 11,
		}

		static readonly private Logger ValvavelLogger;

		static PropertyCreator()
		{
			ValvavelLogger = LogManager.GetCurrentClassLogger();
			Int32.TryParse(System.Configuration.ConfigurationManager.AppSettings["PropertyStore.Debug.Delay"], out DebugDelayInMilliseconds);
		}

		/// <summary>
		/// Opens with CreateNew and no sharing, so an existing file makes this fail rather than be
		/// overwritten. A sharing violation retries, and other IO, security and access errors
		/// return null. An XmlException retries, and the file is deleted on the last two attempts.
		/// </summary>
		internal static Property Create(string path, string name, PropertyValue value)
		{
			Retry retry = new Retry();
			Property property;

			do
			{
				try
				{
					string fileName = Path.Combine(path, name + ".ps");
					using (FileStream fileStream = new FileStream(fileName, FileMode.CreateNew, FileAccess.Write, FileShare.None))
					{
						DebugDelay();
						var document = PropertyDocument.CreateEmptyDocument(value.PropertyType);
						PropertyDocument.CreateProperty(document, value);
						byte[] text = new UnicodeEncoding().GetBytes(document.ToString());
						fileStream.Write(text, 0, text.Length);
						fileStream.SetLength(text.Length);
					}
					property = new Property(fileName, value.PropertyType, name);
				}
				catch (IOException e)
				{
					if (IsSharingViolation(e))
					{
						continue;
					}
					ValvavelLogger.Warn(Category.Generic, e, "IOException on create property: " + e.Message);
					break;
				}
				catch (SecurityException e)
				{
					ValvavelLogger.Warn(Category.Generic, e, "SecurityException on create property: " + e.Message);
					break;
				}
				catch (UnauthorizedAccessException e)
				{
					ValvavelLogger.Warn(Category.Generic, e, "UnauthorizedAccessException on create property: " + e.Message);
					break;
				}
				catch (XmlException e)
				{
					ValvavelLogger.Warn(Category.Generic, e, "XmlException on load or create load property: " + e.Message);
					if (retry.IsNextToLastRetry())
					{
						Delete(new FileInfo(Path.Combine(path, name + ".ps")));
					}
					continue;
				}
				return property;
			}
			while (retry);
			return null;
		}

		/// <summary>
		/// Opens with shared read access, so several readers can load at once. A writer holding
		/// FileShare.None blocks them and causes a retry. A parse error is retried, and on attempt
		/// 15 an exception wrapping the XmlException is thrown.
		/// </summary>
		internal static Property Load(string path, string name)
		{
			Retry retry = new Retry();

			do
			{
				try
				{
					string fileName = Path.Combine(path, name + ".ps");
					using (FileStream fileStream = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.Read))
					{
						DebugDelay();
						XDocument document = XDocument.Load(fileStream);
						var type = PropertyDocument.GetTypeFromDocument(document);
						return new Property(fileName, type, name);
					}
				}
				catch (IOException e)
				{
					if (IsSharingViolation(e))
					{
						continue;
					}
					ValvavelLogger.Warn(Category.Generic, e, "IOException on load property: " + e.Message);
					break;
				}
				catch (SecurityException e)
				{
					ValvavelLogger.Warn(Category.Generic, e, "SecurityException on load property: " + e.Message);
					break;
				}
				catch (UnauthorizedAccessException e)
				{
					ValvavelLogger.Warn(Category.Generic, e, "UnauthorizedAccessException on load property: " + e.Message);
					break;
				}
				catch (XmlException e)
				{
					ValvavelLogger.Warn(Category.Generic, e, "XmlException on load or create load property: " + e.Message);
					if (retry.IsNextToLastRetry())
					{
						throw new Exception("Unable to load ps file '" + Path.Combine(path, name + ".ps") + "': " + e.Message, e);
					}
				}
			}
			while (retry);
			return null;
		}

		/// <summary>
		/// Decides between loading and creating in one exclusive open. An empty file, including one
		/// this open just created, gets a fresh document built from value. A non-empty file keeps
		/// its stored type, and value is ignored.
		/// </summary>
		internal static Property LoadOrCreate(string path, string name, PropertyValue value)
		{
			Retry retry = new Retry();

			do
			{
				try
				{
					string fileName = Path.Combine(path, name + ".ps");
					using (FileStream fileStream = new FileStream(fileName, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
					{
						DebugDelay();
						Type type;
						if (fileStream.Length > 0)
						{
							XDocument document = XDocument.Load(fileStream);
							type = PropertyDocument.GetTypeFromDocument(document);
						}
						else
						{
							type = value.PropertyType;
							var document = PropertyDocument.CreateEmptyDocument(value.PropertyType);
							PropertyDocument.CreateProperty(document, value);
							byte[] text = new UnicodeEncoding().GetBytes(document.ToString());
							fileStream.Write(text, 0, text.Length);
							fileStream.SetLength(text.Length);
						}

						return new Property(fileName, type, name);
					}
				}
				catch (IOException e)
				{
					if (IsSharingViolation(e))
					{
						continue;
					}
					ValvavelLogger.Warn(Category.Generic, e, "IOException on load or create property: " + e.Message);
					break;
				}
				catch (SecurityException e)
				{
					ValvavelLogger.Warn(Category.Generic, e, "SecurityException on load or create property: " + e.Message);
					break;
				}
				catch (UnauthorizedAccessException e)
				{
					ValvavelLogger.Warn(Category.Generic, e, "UnauthorizedAccessException on load or create load property: " + e.Message);
					break;
				}
				catch (XmlException e)
				{
					ValvavelLogger.Warn(Category.Generic, e, "XmlException on load or create load property: " + e.Message);
					// Deleting on attempts 15 and 16 lets the next attempt start from an empty
					// file. For example, a damaged file deleted on attempt 15 is recreated from
					// value on attempt 16.
					if (retry.IsNextToLastRetry())
					{
						Delete(new FileInfo(Path.Combine(path, name + ".ps")));
					}
				}
			}
			while (retry);
			return null;
		}

		/// <summary>
		/// Sharing violations retry, and other errors return false after logging. FileInfo.Delete
		/// does not throw for a missing file, so a missing file also gives true.
		/// </summary>
		internal static bool Delete(FileInfo fileInfo)
		{
			Retry retry = new Retry();

			do
			{
				try
				{
					// Delete the document from the directory
					fileInfo.Delete();
					return true;
				}
				catch (IOException e)
				{
					if (IsSharingViolation(e))
					{
						continue;
					}
					ValvavelLogger.Warn(Category.Generic, e, "IOException on delete property: " + e.Message);
					break;
				}
				catch (SecurityException e)
				{
					ValvavelLogger.Warn(Category.Generic, e, "SecurityException on delete property: " + e.Message);
					break;
				}
				catch (UnauthorizedAccessException e)
				{
					ValvavelLogger.Warn(Category.Generic, e, "UnauthorizedAccessException on delete property: " + e.Message);
					break;
				}
			}
			while (retry);
			return false;
		}

		/// <summary>
		/// Loads, updates and rewrites the document under an exclusive lock, so no reader sees a
		/// half-written file. IO errors other than sharing violations return false without logging.
		/// Security and access errors are logged and reach the break, which also returns false.
		/// </summary>
		internal static bool SetValue(FileInfo fileInfo, PropertyValue value)
		{
			Retry retry = new Retry();

			do
			{
				try
				{
					using (FileStream fileStream = new FileStream(fileInfo.FullName, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
					{
						DebugDelay();
						XDocument document = XDocument.Load(fileStream);
						PropertyDocument.CreateProperty(document, value);
						// Rewinds so the write starts at the beginning. SetLength afterwards cuts
						// off any leftover tail when the new text is shorter than the old.
						fileStream.Position = 0;
						// Make sure we are empty and overwrite the whole file!
						byte[] text = new UnicodeEncoding().GetBytes(document.ToString());
						fileStream.Write(text, 0, text.Length);
						fileStream.SetLength(text.Length);
						return true;
					}
				}
				catch (IOException e)
				{
					if (IsSharingViolation(e))
					{
						continue;
					}
					// ignore other errors
					return false;
				}
				catch (SecurityException e)
				{
					ValvavelLogger.Warn(Category.Generic, e, "SecurityException on set property: " + e.Message);
				}
				catch (UnauthorizedAccessException e)
				{
					ValvavelLogger.Warn(Category.Generic, e, "UnauthorizedAccessException on set property: " + e.Message);
				}
				catch (XmlException e)
				{
					ValvavelLogger.Warn(Category.Generic, e, "XmlException on load or create load property: " + e.Message);
					if (retry.IsNextToLastRetry())
					{
						// On attempts 15 and 16 the damaged file is replaced by a new one holding
						// value. The name comes from cutting the .ps suffix, so "Backup.ps"
						// becomes "Backup". The continue then retries the write on the new file.
						Delete(fileInfo);
						LoadOrCreate(fileInfo.Directory.FullName, fileInfo.Name.Remove(fileInfo.Name.Length - 3), value);
					}
					continue;
				}
				break;
			}
			while (retry);
			return false;
		}

		/// <summary>
		/// With aggregate true the document is read through ReadAggregatedProperty instead of
		/// ReadProperty; a null path is passed on as given.
		/// </summary>
		internal static PropertyValue GetValue(FileInfo fileInfo, string path, bool aggregate = false)
		{
			Retry retry = new Retry();
			do
			{
				try
				{
					using (FileStream fileStream = new FileStream(fileInfo.FullName, FileMode.Open, FileAccess.Read, FileShare.Read))
					{
						DebugDelay();
						XDocument document = XDocument.Load(fileStream);
						return aggregate ? PropertyDocument.ReadAggregatedProperty(document, path) : PropertyDocument.ReadProperty(document, path); 
					}
				}
				catch (IOException e)
				{
					if (IsSharingViolation(e))
					{
						continue;
					}
					ValvavelLogger.Warn(Category.Generic, e, "IOException on get property: " + e.Message);
					break;
				}
				catch (SecurityException e)
				{
					ValvavelLogger.Warn(Category.Generic, e, "SecurityException on get property: " + e.Message);
					break;
				}
				catch (UnauthorizedAccessException e)
				{
					ValvavelLogger.Warn(Category.Generic, e, "UnauthorizedAccessException on get property: " + e.Message);
					break;
				}
				catch (XmlException e)
				{
					ValvavelLogger.Warn(Category.Generic, e, "XmlException on load or create load property: " + e.Message);
					// Throws on attempt 15, so a file that stays unparsable ends the read with an
					// exception instead of null.
					if (retry.IsNextToLastRetry())
					{
						throw new Exception("Unable to load ps file '" + fileInfo.FullName + "': " + e.Message, e);
					}
				}
			}
			while (retry);
			return null;
		}

		private static bool IsSharingViolation(IOException e)
		{
			// Compares the HRESULT of the exception with the Win32 sharing-violation code wrapped
			// as an HRESULT, and with the error code of a file lock held elsewhere.
			if (Enum.IsDefined(typeof(HResult), Marshal.GetHRForException(e)))
			{
				return true;
			}
			return false;
		}

		private static void DebugDelay()
		{
			// Called while a file is held open, so a positive setting lengthens the time other
			// opens find it locked.
			if (DebugDelayInMilliseconds > 0)
			{
				Thread.Sleep(DebugDelayInMilliseconds);
			}
		}
	}
}
