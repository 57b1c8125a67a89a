/*
 * Starts a process; GameLaunchService and NewsService start through it so tests can watch the start.
 */
using System.Diagnostics;

namespace RalviVan.Core.Services;

public interface IProcessStarter
{
    void Start(ProcessStartInfo startInfo);
}
