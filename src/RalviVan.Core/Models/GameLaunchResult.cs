/*
 * Holds the outcome of a launch attempt, with a message and executable path.
 */
namespace RalviVan.Core.Models;

public sealed record GameLaunchResult(bool Success, string Message, string? ExecutablePath = null);
