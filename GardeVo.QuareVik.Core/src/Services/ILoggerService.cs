using System.Text.RegularExpressions;
using GardeVo.QuareVik.Core.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace GardeVo.QuareVik.Core.Services;

/// <summary>
/// The program's log. Messages may hold named placeholders such as {Ms}, filled from the
/// arguments in order.
/// </summary>
public interface ILoggerService
{
    void LogInformation(string message, params object?[] args);

    void LogWarning(string message, params object?[] args);

    void LogError(Exception? exception, string message, params object?[] args);
}

/// <summary>
/// Writes each entry to the standard error stream and appends it to the log file in the
/// program's data folder, where a user can read it after the program has closed.
/// </summary>
public sealed partial class FileLoggerService(AppDataPaths paths) : ILoggerService
{
    readonly object _gate = new();

    public void LogInformation(string message, params object?[] args) => Write("INFO", null, message, args);

    public void LogWarning(string message, params object?[] args) => Write("WARN", null, message, args);

    public void LogError(Exception? exception, string message, params object?[] args) => Write("ERROR", exception, message, args);

    [GeneratedRegex(@"\{[^{}]+\}")]
    private static partial Regex Placeholder();

    void Write(string level, Exception? exception, string message, object?[] args)
    {
        var index = 0;
        var text = Placeholder().Replace(message, match => index < args.Length ? args[index++]?.ToString() ?? "" : match.Value);
        var line = $"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {text}";
        if (exception is not null)
        {
            line += Environment.NewLine + exception;
        }

        lock (_gate)
        {
            Console.Error.WriteLine(line);
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(paths.LogFile)!);
                File.AppendAllText(paths.LogFile, line + Environment.NewLine);
            }
            catch (IOException)
            {
                // The standard error stream still has the entry when the data folder is not writable.
            }
            catch (UnauthorizedAccessException)
            {
            }
        }
    }
}

public static class CoreServicesServiceCollectionExtensions
{
    public static IServiceCollection AddQuareVikCoreServices(this IServiceCollection services)
    {
        services.AddSingleton<ILoggerService, FileLoggerService>();
        return services;
    }
}
