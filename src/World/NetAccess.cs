/*
 * Resolves the network view behind a world component and checks or takes ownership of it. Callers
 * gate every read on IsReady and every write on TryClaim.
 */
using UnityEngine;

namespace TorviRex.World;

internal static class NetAccess
{
    public static bool IsReady(ZNetView view)
    {
        return view != null && view.IsValid();
    }

    public static ZNetView GetView(Component component)
    {
        if (component == null)
            return null;

        // Known component types give their own m_nview field first. Any other component, or one
        // whose field is null, falls back to a GetComponent lookup.
        if (component is Container container && container.m_nview != null)
            return container.m_nview;
        if (component is Smelter smelter && smelter.m_nview != null)
            return smelter.m_nview;
        if (component is Fermenter fermenter && fermenter.m_nview != null)
            return fermenter.m_nview;
        if (component is CookingStation cookingStation && cookingStation.m_nview != null)
            return cookingStation.m_nview;
        if (component is Fireplace fireplace && fireplace.m_nview != null)
            return fireplace.m_nview;
        if (component is CraftingStation craftingStation && craftingStation.m_nview != null)
            return craftingStation.m_nview;
        if (component is ItemDrop itemDrop && itemDrop.m_nview != null)
            return itemDrop.m_nview;

        return component.GetComponent<ZNetView>();
    }

    /// <summary>
    /// Claims ownership only when this client is not already the owner. It then returns whether
    /// this client owns the view, so a claim that has not taken effect reports false.
    /// </summary>
    public static bool TryClaim(ZNetView view)
    {
        if (!IsReady(view))
            return false;

        if (!view.IsOwner())
            view.ClaimOwnership();

        return view.IsOwner();
    }

    public static bool TryClaim(Component component)
    {
        return TryClaim(GetView(component));
    }
}
