/*
 * Exposes only whether the Steam runtime is initialized.
 */
using System.Runtime.CompilerServices;

#nullable disable
public interface ISteamRuntime
{
  bool Initialized { get; }
}
