/*
 * Console entry point that collects POS peripherals and writes them to standard output as
 * uncompressed JSON, keeping console output silenced during device discovery so that only the JSON
 * reaches stdout.
 */
namespace Miletia.PosManager
{
	using Miletia.Common.Models;
	using Miletia.Common.Serialization;
	using Miletia.Common.Agent;
	using System;
	using System.Text;
	using System.Reflection;
	using Miletia.Common.Logging;

	public class Program
	{
		private static void Main(string[] args)
		{
			// log4net.config beside the program
			Logger.ConfigureBeside(Assembly.GetEntryAssembly());
			//***************************************************************
			// This to solve the problem of forbidden input/output
			// assignment by the Microsoft.PointOfService.
			//***************************************************************
			Console.SetOut(System.IO.TextWriter.Null);
			Console.SetError(System.IO.TextWriter.Null);

			PosManager posManager = new PosManager();
			JsonSerializer serializer = new JsonSerializer();

			// Discovery runs while console output is still being discarded.
			IModelList<HardwareModel> posPeripherals = posManager.GetPosPeripherals();
			byte[] jsonBytes = serializer.Serialize(posPeripherals, compress: false);

			// A new writer over the real standard output replaces the null writer; AutoFlush makes
			// the JSON appear without an explicit flush before Main returns.
			Console.SetOut(
				new System.IO.StreamWriter(Console.OpenStandardOutput())
				{
					AutoFlush = true
				});

			// The bytes are decoded with the serializer's own encoding, so the text matches how it
			// was produced.
			Console.Write(serializer.Encoding.GetString(jsonBytes));
		}
	}
}
