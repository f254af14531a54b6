using System;

/// <summary>
/// A credits offer of the platform's in-app store (IStore). ShopMng lists none on this build, and
/// the callers only pass products around.
/// </summary>
public class AcuteProduct {
}
