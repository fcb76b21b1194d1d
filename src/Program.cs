/*
 * Entry point that either runs a console diagnostic mode or starts the Avalonia desktop app as a
 * single instance. A first argument starting with two dashes sends control to RunDiagnostics. That
 * method logs settings, certificates and printers, picks a certificate thumbprint, runs one Diag
 * check and returns the issue count as the exit code. Otherwise a named mutex stops a second GUI
 * copy before the app is built and run.
 */
using Avalonia;
using GalviVik.Services;
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace GalviVik;

internal static class Program
{
	/// <summary>
	/// Passed to AttachConsole so that this process attaches to the console of the process that
	/// launched it.
	/// </summary>
	private const int ATTACH_PARENT_PROCESS = -1;

	[DllImport("kernel32.dll", SetLastError = true)]
	private static extern bool AttachConsole(int dwProcessId);

	[DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
	private static extern bool CryptAcquireContextW(ref nint hProv, string container, string provider, uint provType, uint flags);

	[STAThread]
	public static int Main(string[] args)
	{
		// Installed before the mode split, so diagnostics and the GUI share the same culture
		// setup.
		GalviVik.Services.RuCulture.Install();
		// CLI-режим диагностики для отладки ОМС/крипто без GUI.
		// Стандартный GUI-запуск работает через ApplicationBuilder ниже.
		if (args.Length > 0 && args[0].StartsWith("--"))
		{
			// Blocks on the async run, and its issue count becomes the exit code. This path takes
			// no mutex, so it can run while the GUI is open.
			return RunDiagnostics(args).GetAwaiter().GetResult();
		}

		// Предотвращаем повторный запуск: второй экземпляр не нужен, а рвёт SQLite.
		using var mutex = new Mutex(initiallyOwned: true, @"Global\GalviVik_SingleInstance", out var createdNew);
		// createdNew is false when another process already holds the named mutex. The using
		// declaration keeps the mutex held until Main returns, which happens only after the
		// desktop lifetime ends.
		if (!createdNew)
		{
			// Attaching lets the message below reach the terminal that started the second copy;
			// exit code 2 marks this case.
			if (OperatingSystem.IsWindows()) AttachConsole(ATTACH_PARENT_PROCESS);
			Console.WriteLine("GalviVik уже запущен — вторую копию не открываю.");
			return 2;
		}
		BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
		return 0;
	}

	public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>()
		.UsePlatformDetect()
		.WithInterFont()
		.LogToTrace();

	private static async Task<int> RunDiagnostics(string[] args)
	{
		if (OperatingSystem.IsWindows()) AttachConsole(ATTACH_PARENT_PROCESS);
		string outFile = Path.Combine(Path.GetTempPath(), "zendetro-diag.txt");
		var sb = new StringBuilder();
		// Every line goes both to the console and to the buffer that is later written to the
		// report file. Logger.Sink routes the logger's output through the same function.
		void Log(string s) { sb.AppendLine(s); Console.WriteLine(s); }
		Logger.Sink = Log;

		int issues = 0;
		try
		{
			var settings = AppData.Load();
			Log($"### GalviVik diagnostics ({DateTime.Now:u})");
			Log($"settings: {SettingsStore.ConfigFilePath}");
			Log($"omsId: {(string.IsNullOrEmpty(settings.OmsId) ? "(не задан)" : settings.OmsId)}");
			Log($"omsConnection: {(string.IsNullOrEmpty(settings.OmsConnection) ? "(не задан)" : settings.OmsConnection)}");
			Log($"product group: {settings.ProductGroup}  |  stand: {(settings.UseSandbox ? "sandbox" : "prod")}");
			Log("");

			Log("--- Сертификаты (Личное + подключённые токены) ---");
			var certs = CryptoServices.ListCertificates();
			if (certs.Count == 0) Log("(нет)");
			foreach (var c in certs) Log($"  {c.Thumbprint}  [{c.Source}]  {c.Subject}  ИНН={c.Inn}  до {c.NotAfter:yyyy-MM-dd}");
			Log("");

			Log("--- Принтеры Windows ---");
			foreach (var p in PrinterService.ListPrinters()) Log($"  {p}");

			// The mode is lowercased so matching ignores case; Main has already ensured that
			// args[0] starts with two dashes.
			string mode = args[0].ToLowerInvariant();
			// AUTO: если выбранного сертификата нет, берём первый из Личного/токена.
			string? thumb = (mode == "--auth" || mode == "--suz") && args.Length > 1 ? args[1] : settings.CertificateThumbprint;
			// For --auth or --suz a second argument wins, otherwise the saved thumbprint is used.
			// If both are empty, the first listed certificate is taken, and the result is stored
			// back on settings for the check to read.
			if (string.IsNullOrEmpty(thumb) && certs.Count > 0) thumb = certs[0].Thumbprint;
			settings.CertificateThumbprint = thumb;

			// Each check gets the same logger, settings, arguments, thumbprint, report path and
			// buffer, and its return value is added to the issue count.
			switch (mode)
			{
				case "--pastetest":
					issues += Diag.RunPastetest(Log, settings, args, thumb, outFile, sb);
					break;
				case "--auth":
					issues += await Diag.RunAuth(Log, settings, args, thumb, outFile, sb);
					break;
				case "--suz":
					issues += await Diag.RunSuz(Log, settings, args, thumb, outFile, sb);
					break;
				case "--cisinfo":
					issues += Diag.RunCisinfo(Log, settings, args, thumb, outFile, sb);
					break;
				case "--m7dry":
					issues += Diag.RunM7dry(Log, settings, args, thumb, outFile, sb);
					break;
				case "--orderdry":
					issues += Diag.RunOrderdry(Log, settings, args, thumb, outFile, sb);
					break;
				case "--product":
					issues += await Diag.RunProduct(Log, settings, args, thumb, outFile, sb);
					break;
				case "--nk":
					issues += await Diag.RunNk(Log, settings, args, thumb, outFile, sb);
					break;
				case "--uitest":
					issues += Diag.RunUitest(Log, settings, args, thumb, outFile, sb);
					break;
				case "--uishot":
					issues += Diag.RunUishot(Log, settings, args, thumb, outFile, sb);
					break;
				case "--winstest":
					issues += Diag.RunWinstest(Log, settings, args, thumb, outFile, sb);
					break;
				case "--fbshot":
					issues += Diag.RunFbshot(Log, settings, args, thumb, outFile, sb);
					break;
				case "--fbstest":
					issues += await Diag.RunFbstest(Log, settings, args, thumb, outFile, sb);
					break;
				case "--picktest":
					issues += Diag.RunPicktest(Log, settings, args, thumb, outFile, sb);
					break;
				case "--kiztest":
					issues += Diag.RunKiztest(Log, settings, args, thumb, outFile, sb);
					break;
				case "--kizscantest":
					issues += Diag.RunKizscantest(Log, settings, args, thumb, outFile, sb);
					break;
				case "--settest":
					issues += Diag.RunSettest(Log, settings, args, thumb, outFile, sb);
					break;
				case "--manualtest":
					issues += await Diag.RunManualtest(Log, settings, args, thumb, outFile, sb);
					break;
				case "--datatest":
					issues += Diag.RunDatatest(Log, settings, args, thumb, outFile, sb);
					break;
				case "--supplyaudittest":
					issues += Diag.RunSupplyaudittest(Log, settings, args, thumb, outFile, sb);
					break;
				case "--ordertest":
					issues += Diag.RunOrdertest(Log, settings, args, thumb, outFile, sb);
					break;
				case "--logtest":
					issues += Diag.RunLogtest(Log, settings, args, thumb, outFile, sb);
					break;
				case "--statustest":
					issues += Diag.RunStatustest(Log, settings, args, thumb, outFile, sb);
					break;
				case "--updatetest":
					issues += Diag.RunUpdatetest(Log, settings, args, thumb, outFile, sb);
					break;
				case "--cycletest":
					issues += Diag.RunCycletest(Log, settings, args, thumb, outFile, sb);
					break;
				case "--cabtest":
					issues += Diag.RunCabtest(Log, settings, args, thumb, outFile, sb);
					break;
				case "--skustest":
					issues += Diag.RunSkustest(Log, settings, args, thumb, outFile, sb);
					break;
				case "--label":
					issues += Diag.RunLabel(Log, settings, args, thumb, outFile, sb);
					break;
				case "--pdf":
					issues += Diag.RunPdf(Log, settings, args, thumb, outFile, sb);
					break;
				case "--pdftest":
					issues += Diag.RunPdftest(Log, settings, args, thumb, outFile, sb);
					break;
				case "--testprint":
					issues += Diag.RunTestprint(Log, settings, args, thumb, outFile, sb);
					break;
				default:
					// An unknown mode is logged but leaves the count at 0, so the exit code still
					// signals success.
					Log("  неизвестный режим: " + mode);
					break;
			}
		}
		catch (Exception ex)
		{
			Log("FATAL: " + ex);
			// Any count so far is replaced with 1, so an exception never ends in exit code 0.
			issues = 1;
		}

		// пишем полный отчёт в файл
		try { File.WriteAllText(outFile, sb.ToString()); } catch { }
		// The exit code is the summed issue count. Writing the report file to the temp folder is
		// best-effort, and a failed write leaves only the console output.
		return issues;
	}
}
