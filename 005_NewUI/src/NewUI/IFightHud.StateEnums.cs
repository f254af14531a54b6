/*
 * Enums passed to IFightHud methods; values number from zero in declaration order, so reordering
 * changes them.
 */
using DG.Tweening;
using TMPro;
using UnityEngine;
using UnityEngine.UIElements;

namespace NewUI
{
    public enum PillzMode { Normal, Consume, Dope }
    public enum LifeTint { None, Poison, Heal }
    public enum PermKind { Poison, Heal, Dope, Consume, Backlash, Leader }
    public enum StampColor { White, Red, Blue, Gold, Green, Water, Purple }
}
