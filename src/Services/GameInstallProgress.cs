/*
 * Carries one install progress report: stage, percent, message, done and total counts.
 */
namespace JalveLia.Services;

public readonly record struct GameInstallProgress(string Stage, double Percent, string Message, long Done, long Total);
