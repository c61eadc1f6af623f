using System;
using System.Collections.Generic;
using System.Text;
using System.Xml.Serialization;
using System.Reflection;
using System.IO;
using System.Diagnostics;
using System.CodeDom.Compiler;
using System.Threading.Tasks;
using System.Threading;
using LPRCore.Devices;

namespace LPRCore.Import
{
	/// <summary>
	/// A class designed to execute a program of AWK.
	/// </summary>
	public class AwkFormat : RegexFormat, ICloneable
	{
		/// <summary>
		/// Create the format
		/// </summary>
		public AwkFormat()
		{
		}
		/// <summary>
		/// Create the format with required items
		/// </summary>
		/// <param name="Name">The name of the format</param>
		/// <param name="FormatString">The format string</param>
		/// <param name="Defaults">The defaults to use</param>
		/// <param name="Arguments">Arguments for execution</param>
		/// <param name="Script">The script to use</param>
		public AwkFormat(string Name, string FormatString, string Defaults, string Arguments, string Script) :
			base(Name, FormatString, Defaults)
		{
			this.Arguments = Arguments;
			this.Script = Script;
		}

		/// <summary>
		/// The arguments for execution
		/// </summary>
		public string Arguments;
		/// <summary>
		/// The AWK script to use.
		/// </summary>
		public string Script;

		/// <summary>
		/// Convert the input stream
		/// </summary>
		/// <param name="input">The imput stream</param>
		/// <returns>Collection of dictionaries where each item is an event and the string,object is the field.</returns>
		public override IEnumerable<Dictionary<string, object>> Execute(StreamReader input)
		{
			// Both temporary files are deleted in the outer finally. That block also runs when the
			// caller stops enumerating early.
			string AwkExeName = Importer.GetTempFileName(), awkScriptName = Importer.GetTempFileName();
			try
			{
				//	Unpackage the Awk utility.
				using (Stream ExecutableData = Assembly.GetExecutingAssembly().GetManifestResourceStream("LPRCore.LPR.Importer.nawk.exe"))
				using (FileStream AwkExecutable = new FileStream(AwkExeName, FileMode.Create, FileAccess.Write))
					ExecutableData.CopyTo(AwkExecutable);

				//	Write the Awk script to a temporary file.
				using (Stream ScriptStream = new FileStream(awkScriptName, FileMode.Create, FileAccess.Write))
				using (StreamWriter ScriptData = new StreamWriter(ScriptStream))
					ScriptData.Write(Script);

				//	Set up an Awk process to convert the data.
				Process AwkProcess = new Process();
				// The script path is quoted so a temp path containing spaces still works. Extra
				// arguments are appended as they are, after the script.
				AwkProcess.StartInfo.Arguments = " -f \"" + awkScriptName + "\"" + (!string.IsNullOrEmpty(Arguments) ? " " + Arguments : string.Empty);
				AwkProcess.StartInfo.CreateNoWindow = true;
				AwkProcess.StartInfo.FileName = AwkExeName;
				AwkProcess.StartInfo.RedirectStandardInput = true;
				AwkProcess.StartInfo.RedirectStandardOutput = true;
				AwkProcess.StartInfo.UseShellExecute = false;
				AwkProcess.StartInfo.WorkingDirectory = Path.GetTempPath();
				// Output is decoded as windows-1252, matching the encoding used to write the
				// process input.
				AwkProcess.StartInfo.StandardOutputEncoding = Encoding.GetEncoding("windows-1252");
				AwkProcess.Start();
				try
				{
					CancellationTokenSource cancel = new CancellationTokenSource();
					// Input is fed on a separate task so that writing to stdin and reading from
					// stdout happen at the same time. Writing all input first could block once the
					// pipe buffers fill.
					using (Task inputthread = Task.Factory.StartNew(() =>
					{
						// Disposing this writer closes the process's stdin, which tells awk the
						// input has ended so it can finish its output.
						using (StreamWriter AwkInput = new StreamWriter(AwkProcess.StandardInput.BaseStream, Encoding.GetEncoding("windows-1252")))
						{
							char[] block = new char[2048];
							int count;
							while ((count = input.Read(block, 0, block.Length)) != 0)
							{
								// The cancellation check runs once per 2048-char block, so feeding
								// stops soon after the consumer stops reading.
								cancel.Token.ThrowIfCancellationRequested();
								//	Replace any 0x1A character with an ampersand.
								for (int index = 0; index < count; index++)
									if (block[index] == 0x1A)
										block[index] = '&';
								AwkInput.Write(block, 0, count);
							}
						}
					}))
					{
						try
						{
							//	Parse the results of the Awk conversion.
							using (StreamReader stdOutReader = AwkProcess.StandardOutput)
								foreach (Dictionary<string, object> fields in base.Execute(stdOutReader))
									yield return fields;
						}
						finally
						{
							// The feeder is cancelled and then waited for, so it ends before the
							// process is waited on or killed.
							cancel.Cancel();
							try
							{
								inputthread.Wait();
							}
							catch (AggregateException ex) when (ex.InnerException is OperationCanceledException || ex.InnerException is IOException) { }
						}
					}
				}
				finally
				{
					// Awk gets up to 3000 ms to exit by itself before it is killed.
					if (AwkProcess != null && !AwkProcess.HasExited && !AwkProcess.WaitForExit(3000))
						AwkProcess.Kill();
					AwkProcess.Dispose();
				}
			}
			finally
			{
				// Deletion errors are ignored, for example when the executable is still locked by
				// a process that has not yet exited.
				try { File.Delete(AwkExeName); } catch { }
				try { File.Delete(awkScriptName); } catch { }
			}
		}
	}
}
