/*
 * Single-method contract for components that run an Init step.
 */
using System.Runtime.CompilerServices;
using UnityEngine;

#nullable disable
public interface IInit
{
  void Init();
}
