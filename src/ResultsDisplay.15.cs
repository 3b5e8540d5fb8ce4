/*
 * Hides the results page's own artifact, checkpoint and prisoner-report blocks while the mod's
 * board stands in for them, and puts them back afterwards. ApplyVanillaBlocks picks the blocks
 * from the success flag and the plugin switches and passes each to Hide. Hide asks PlanOfBlock,
 * which classifies the block and its CM_Item descendants through KindOf, RootKindOf and
 * ResultVanillaClassify, whether to move the whole block off the page, move only the branches
 * without page actions, or switch its drawing off. Each hold is recorded in Hidden, and
 * RestoreHidden replays those records through PutBack, including when VanillaHideExpired finds the
 * board idle for 3 s.
 */
using CellMenu;
using SelroTra.GTFOCombatPanel.Runtime;
using SelroTra.GTFOCombatPanel.UI;
using UnityEngine;

namespace SelroTra.GTFOCombatPanel;

internal static partial class ResultsDisplay
{
    /// <summary>
    /// Must be called again on every board draw: each call refreshes _vanillaHiddenAt, and if it
    /// stops, VanillaHideExpired gives the blocks back.
    /// </summary>
    private static void ApplyVanillaBlocks(Component page, bool succeeded, bool visualOnly = false)
    {
        // A null page returns before any state is touched, so the previous hold and its timestamp
        // stay as they were.
        if (page == null) return;
        // Artifact and report hiding only ever applies to a succeeded run; the fail page has its
        // own switch below.
        bool blocks = succeeded && Plugin.HideVanillaArtifacts;
        bool reports = succeeded && Plugin.HideVanillaReports;
        // The fail results screen's own artifact entries, behind their own switch.
        bool failBlocks = !succeeded && Plugin.HideVanillaFailBlocks != null
            && Plugin.HideVanillaFailBlocks.Value;

        // When the switches in force differ from the last call, every held block is restored
        // first, so nothing hidden under the old switches stays away. Example: reports turned off
        // while artifacts stay on gives everything back, then the artifact blocks are hidden again
        // below.
        if (_appliedAny)
        {
            if (blocks != _appliedSuccessBlocks || reports != _appliedPrisonerReports
                || failBlocks != _appliedFailBlocks) RestoreHidden();
        }
        // The new switches are recorded before the page type is checked, so a failed cast below
        // still counts as applied.
        _appliedSuccessBlocks = blocks;
        _appliedPrisonerReports = reports;
        _appliedFailBlocks = failBlocks;
        _appliedAny = blocks || reports || failBlocks;
        // With no switch in force nothing is hidden; anything held earlier was already restored by
        // the comparison above.
        if (!_appliedAny) return;
        // Stamps the moment VanillaHideExpired measures against and clears the refusal counters
        // for this round.
        _vanillaHiddenAt = Time.realtimeSinceStartup;
        _vanillaRefusals = 0;
        _vanillaRefusalFrame = -1;

        if (succeeded)
        {
            // TryCast yields null when the page is not the success page, and then no block is
            // hidden.
            var success = page.TryCast<CM_PageExpeditionSuccess>();
            if (success == null) return;
            if (blocks)
            {
                Hide(success.m_ArtifactInventoryDisplay, "artifact inventory", page, succeeded, visualOnly);
                Hide(success.m_artifactInfo_text, "artifact summary", page, succeeded, visualOnly);
                Hide(success.m_checkpointUsage, "checkpoint usage", page, succeeded, visualOnly);
            }
            if (reports)
            {
                var evals = success.m_playerReports;
                // A null array counts as zero entries, which is why the null-forgiving index below
                // is only reached when the array exists.
                int n = evals == null ? 0 : (int)evals.Length;
                for (int i = 0; i < n; i++) Hide(evals![i], $"prisoner report {i}", page, succeeded, visualOnly);
                var aligns = success.m_playerReportAligns;
                int na = aligns == null ? 0 : (int)aligns.Length;
                for (int i = 0; i < na; i++) Hide(aligns![i], $"prisoner report anchor {i}", page, succeeded, visualOnly);
            }
        }
        else
        {
            // The fail page has only the artifact inventory and the artifact summary to hide;
            // checkpoint usage and prisoner reports are never touched here.
            var fail = page.TryCast<CM_PageExpeditionFail>();
            if (fail == null) return;
            Hide(fail.m_ArtifactInventoryDisplay, "artifact inventory", page, succeeded, visualOnly);
            Hide(fail.m_artifactInfo_text, "artifact summary", page, succeeded, visualOnly);
        }
    }

    // Once no board has been drawn for 3 s, the page's own blocks are given back.
    private static void VanillaHideExpired()
    {
        // With nothing held there is nothing to give back.
        if (Hidden.Count == 0) return;
        // Uses realtimeSinceStartup, so pausing or time scaling does not stretch the window.
        // Example: held at 10.0, a check at 13.0 gives 3.0 and keeps the blocks; a check at 13.2
        // gives 3.2 and restores them.
        if (Time.realtimeSinceStartup - _vanillaHiddenAt <= 3f) return;
        RestoreHidden();
        if (ResultReportPolicyStrict.OncePerPage(HeadingReports, "vanilla-blocks-given-back"))
            Plugin.Logger?.LogInfo($"[DIAG] the page's own blocks were given back because this board stopped standing in for them: no board has been drawn for {3f:0.0}s on this page, so the vanilla screen is the honest one - the next board that really places puts them away again (1.19.59).");
    }

    // Give every held block back exactly on the position, the active state and
    // the alpha the game had before the first move, and say what became of it.
    private static void RestoreHidden()
    {
        // Each record is tried on its own; one that throws is counted as refused and does not stop
        // the others.
        int given = 0, refused = 0;
        foreach (ResultVanillaHold rec in Hidden.Holds)
        {
            try { if (PutBack(rec)) given++; }
            catch (System.Exception ex)
            {
                refused++;
                Plugin.Logger?.LogWarning($"[DIAG] a vanilla block could not be put back where it was: {ex.Message}");
            }
        }
        // The store is cleared after the loop, so refused records are dropped along with the ones
        // that were put back.
        Hidden.Clear();
        // Resets the timestamp so an earlier hide time cannot carry over into the next round.
        _vanillaHiddenAt = float.NegativeInfinity;
        _vanillaRefusals = 0;
        _vanillaRefusalFrame = -1;
        // No log line when nothing was held or every record was already in its recorded state.
        if (given == 0 && refused == 0) return;
        if (ResultReportPolicyStrict.OncePerPage(HeadingReports, "vanilla-blocks-restored"))
            Plugin.Logger?.LogInfo($"[DIAG] the page's own blocks were put back where the game drew them: restored={given},refused={refused},pageActive={PageActive(_page)}; every block this mod touched - moved whole, moved branch by branch when the block carried an action, or only switched off at the drawing when it carried one this build may not move - stands at the position, in the active state and at the alpha that were recorded before the first write, and this same record answers the F8 hide, the switch being turned back on, the page changing, the results screen being left, and a board that stopped standing in for the page (1.19.59).");
    }

    // Writes back what the record holds; true when anything was written.
    private static bool PutBack(ResultVanillaHold block)
    {
        // Restores in order: position, then active state, then, only for visual holds, the canvas
        // group alpha, the renderer switches and the canvas alphas.
        bool changed = false;
        if (block.TryRestorePosition(out float x, out float y, out float z))
        {
            // The comparison with null uses Unity's operator, so a destroyed transform is skipped
            // rather than written.
            var target = block.Target as Transform;
            if (target != null)
            {
                target.localPosition = new Vector3(x, y, z);
                changed = true;
            }
        }
        if (block.TryRestoreActive(out bool active))
        {
            var host = block.Host as GameObject;
            // SetActive is only called when the state really differs, so changed reports real
            // writes only.
            if (host != null && host.activeSelf != active)
            {
                host.SetActive(active);
                changed = true;
            }
        }
        // A hold that only moved the block has nothing visual to restore.
        if (!block.VisualHeld) return changed;
        if (block.TryRestoreGroup(out float alpha))
        {
            var group = block.Group as CanvasGroup;
            if (group is not null)
            {
                group.alpha = alpha;
                changed = true;
            }
        }
        // RendererEnabled is read at the same index as Renderers, so the two arrays are expected
        // to stay in step.
        for (int i = 0; i < block.Renderers.Length; i++)
        {
            var renderer = block.Renderers[i] as Renderer;
            if (renderer != null && renderer.enabled != block.RendererEnabled[i])
            {
                renderer.enabled = block.RendererEnabled[i];
                changed = true;
            }
        }
        for (int i = 0; i < block.Canvas.Length; i++)
        {
            var canvas = block.Canvas[i] as CanvasRenderer;
            if (canvas != null)
            {
                // A CanvasRenderer that throws on SetAlpha is skipped, and changed is only set
                // after a write succeeds.
                try
                {
                    canvas.SetAlpha(block.CanvasAlpha[i]);
                    changed = true;
                }
                catch { }
            }
        }
        return changed;
    }

    // The page itself, or anything the page hangs from, is never put away.
    private static bool SharedOrRoot(Component block)
    {
        // A null block counts as shared, so Hide leaves it alone.
        if (block == null) return true;
        try
        {
            // The block is the page itself when both share one native pointer.
            if (_page != null && block.Pointer == _page.Pointer) return true;
            Transform blockTransform = block.transform;
            Transform? pageTransform = _page != null ? _page.transform : null;
            // If either transform cannot be read the block is not treated as shared; only an
            // exception below falls back to shared.
            if (blockTransform == null || pageTransform == null) return false;
            // True when the page sits anywhere under the block, for example when the block is a
            // canvas the page hangs from.
            return pageTransform.IsChildOf(blockTransform);
        }
        catch
        {
            return true;
        }
    }

    /// <summary>
    /// Collects the facts about one node and leaves the Visual, Action or other verdict to
    /// ResultVanillaClassify; any exception gives Unknown.
    /// </summary>
    private static VanillaNodeKind KindOf(Component node, Component page, bool succeeded)
    {
        if (node == null) return VanillaNodeKind.Unknown;
        try
        {
            bool inside = InsideDecorationBlock(node, page, succeeded, out bool containerRoot);
            bool active = node.gameObject.activeInHierarchy;
            bool button = HasButton(node);
            bool visual = HasVisual(node);
            // Nodes that are not CM_Item are recorded as not registered in the page; only a
            // CM_Item is looked up in the page's cursor list.
            var facts = new VanillaNodeFacts(inside, containerRoot, false, active, button, visual);
            var item = node.TryCast<CM_Item>();
            if (item != null)
                facts = new VanillaNodeFacts(inside, containerRoot, RegisteredInPage(item, page), active, button, visual);
            return ResultVanillaClassify.Of(facts);
        }
        catch
        {
            return VanillaNodeKind.Unknown;
        }
    }

    /// <summary>
    /// Differs from KindOf in looking only at a Button on the block itself, not in its children,
    /// and in always asking the Component overload of RegisteredInPage, which answers false for
    /// anything that is not a CM_Item.
    /// </summary>
    private static VanillaNodeKind RootKindOf(Component block, Component page, bool succeeded)
    {
        if (block == null) return VanillaNodeKind.Unknown;
        try
        {
            bool inside = InsideDecorationBlock(block, page, succeeded, out bool containerRoot);
            bool active = block.gameObject.activeInHierarchy;
            bool button = OwnButton(block);
            bool visual = HasVisual(block);
            return ResultVanillaClassify.Of(new VanillaNodeFacts(inside, containerRoot, RegisteredInPage(block, page), active, button, visual));
        }
        catch
        {
            return VanillaNodeKind.Unknown;
        }
    }

    /// <summary>
    /// An exception counts as having a button, so the block is treated as a control.
    /// </summary>
    private static bool OwnButton(Component node)
    {
        try
        {
            return node.GetComponent<UnityEngine.UI.Button>() != null;
        }
        catch
        {
            return true;
        }
    }

    private static bool HasButton(Component node)
    {
        try
        {
            // includeInactive is true, so a button under a switched-off child still counts.
            UnityEngine.UI.Button[] buttons = node.GetComponentsInChildren<UnityEngine.UI.Button>(true);
            return buttons != null && buttons.Length != 0;
        }
        catch
        {
            return true;
        }
    }

    private static bool HasVisual(Component node)
    {
        try
        {
            // Only the node's own components are checked, not its children; an exception counts as
            // nothing drawn.
            return node.GetComponent<Renderer>() != null || node.GetComponent<CanvasRenderer>() != null;
        }
        catch
        {
            return false;
        }
    }

    // Walks up to eight levels from the node; containerRoot is set when the
    // node itself is the decoration block.
    private static bool InsideDecorationBlock(Component node, Component page, bool succeeded, out bool containerRoot)
    {
        containerRoot = false;
        try
        {
            Transform? current = node != null ? node.transform : null;
            if (current == null) return false;
            // Depth 0 is the node itself, so the node and up to seven ancestors are checked.
            // Example: a text three levels under the artifact summary returns true with
            // containerRoot false.
            for (int depth = 0; depth < 8 && current != null; current = current.parent, depth++)
            {
                if (IsDecorationBlock(current, page, succeeded))
                {
                    if (depth == 0) containerRoot = true;
                    return true;
                }
            }
            return false;
        }
        catch
        {
            return false;
        }
    }

    private static bool IsDecorationBlock(Transform node, Component page, bool succeeded)
    {
        if (node == null || page == null) return false;
        // Reads the switches live from the plugin, not the snapshot that ApplyVanillaBlocks
        // recorded.
        bool artifacts = Plugin.HideVanillaArtifacts;
        bool reports = Plugin.HideVanillaReports;
        bool failBlocks = Plugin.HideVanillaFailBlocks != null && Plugin.HideVanillaFailBlocks.Value;
        try
        {
            if (succeeded)
            {
                var success = page.TryCast<CM_PageExpeditionSuccess>();
                if (success == null) return false;
                // Each block kind is compared only when ResultVanillaBlockPolicy counts it as
                // decoration under the current switches, and the comparison is by native identity
                // through SameNode.
                if (ResultVanillaBlockPolicy.IsDecoration(true, artifacts, reports, failBlocks, VanillaBlockKind.ArtifactInventory)
                    && SameNode(success.m_ArtifactInventoryDisplay, node)) return true;
                if (ResultVanillaBlockPolicy.IsDecoration(true, artifacts, reports, failBlocks, VanillaBlockKind.ArtifactSummary)
                    && SameNode(success.m_artifactInfo_text, node)) return true;
                if (ResultVanillaBlockPolicy.IsDecoration(true, artifacts, reports, failBlocks, VanillaBlockKind.CheckpointUsage)
                    && SameNode(success.m_checkpointUsage, node)) return true;
                if (ResultVanillaBlockPolicy.IsDecoration(true, artifacts, reports, failBlocks, VanillaBlockKind.PlayerReport))
                {
                    var evals = success.m_playerReports;
                    if (evals != null)
                    {
                        for (int i = 0; i < evals.Length; i++)
                            if (SameNode(evals[i], node)) return true;
                    }
                }
                if (ResultVanillaBlockPolicy.IsDecoration(true, artifacts, reports, failBlocks, VanillaBlockKind.PlayerReportAnchor))
                {
                    var aligns = success.m_playerReportAligns;
                    if (aligns != null)
                    {
                        for (int i = 0; i < aligns.Length; i++)
                            if (SameNode(aligns[i], node)) return true;
                    }
                }
                return false;
            }
            // On the fail page only the two artifact kinds can match.
            var fail = page.TryCast<CM_PageExpeditionFail>();
            if (fail == null) return false;
            if (ResultVanillaBlockPolicy.IsDecoration(false, artifacts, reports, failBlocks, VanillaBlockKind.ArtifactInventory)
                && SameNode(fail.m_ArtifactInventoryDisplay, node)) return true;
            return ResultVanillaBlockPolicy.IsDecoration(false, artifacts, reports, failBlocks, VanillaBlockKind.ArtifactSummary)
                && SameNode(fail.m_artifactInfo_text, node);
        }
        catch
        {
            return false;
        }
    }

    // Compares the native pointers of both transforms and both game objects.
    private static bool SameNode(Component block, Transform node)
    {
        if (block == null || node == null) return false;
        // Each of the four pointers is read in its own try, so one failing read does not prevent
        // the others, and ResultNodeIdentity.Same gets whatever could be read.
        nint blockTransform = System.IntPtr.Zero;
        nint blockObject = System.IntPtr.Zero;
        try
        {
            Transform t = block.transform;
            if (t != null) blockTransform = t.Pointer;
        }
        catch { }
        try
        {
            GameObject go = block.gameObject;
            if (go != null) blockObject = go.Pointer;
        }
        catch { }
        nint nodeTransform = System.IntPtr.Zero;
        nint nodeObject = System.IntPtr.Zero;
        try
        {
            // The node is already a transform, so its own pointer is the transform pointer.
            nodeTransform = node.Pointer;
        }
        catch { }
        try
        {
            GameObject go = node.gameObject;
            if (go != null) nodeObject = go.Pointer;
        }
        catch { }
        return ResultNodeIdentity.Same(blockTransform, blockObject, nodeTransform, nodeObject);
    }

    /// <summary>
    /// Counts the block's CM_Item descendants, inactive ones included, as visual or not, counts the
    /// direct children that hold a button or a registered item, and lets
    /// ResultVanillaClassify.PlanForBlock choose. Example: three items judged Visual, Visual and
    /// Action with one button child give actions 1, visuals 2, branchesWithAction 1.
    /// </summary>
    private static VanillaHidePlan PlanOfBlock(Component block, Component page, bool succeeded)
    {
        if (block == null) return VanillaHidePlan.Nothing;
        try
        {
            VanillaNodeKind rootKind = RootKindOf(block, page, succeeded);
            CM_Item[] items = block.GetComponentsInChildren<CM_Item>(true);
            int count = items == null ? 0 : items.Length;
            int actions = 0;
            int visuals = 0;
            int branchesWithAction = 0;
            for (int i = 0; i < count; i++)
            {
                if (items![i] == null) continue;
                // Anything not judged Visual, Unknown included, is counted as an action.
                if (KindOf(items[i], page, succeeded) == VanillaNodeKind.Visual) visuals++;
                else actions++;
            }
            Transform root = block.transform;
            int children = root != null ? root.childCount : 0;
            for (int i = 0; i < children; i++)
            {
                Transform child = root!.GetChild(i);
                Component? branch = child != null ? child.TryCast<Component>() : null;
                if (branch == null) continue;
                if (HasButton(branch) || LiveActionIn(branch, page)) branchesWithAction++;
            }
            // Any exception yields Nothing, which Hide treats as leaving the block in place.
            return ResultVanillaClassify.PlanForBlock(rootKind, actions, visuals, branchesWithAction, HasButton(block));
        }
        catch
        {
            return VanillaHidePlan.Nothing;
        }
    }

    private static bool LiveActionIn(Component node, Component page)
    {
        try
        {
            // True as soon as any CM_Item under the node, inactive ones included, is in the page's
            // cursor list; an exception counts as a live action.
            CM_Item[] items = node.GetComponentsInChildren<CM_Item>(true);
            if (items == null) return false;
            for (int i = 0; i < items.Length; i++)
            {
                if (items[i] != null && RegisteredInPage(items[i], page)) return true;
            }
            return false;
        }
        catch
        {
            return true;
        }
    }

    private static bool CarriesAction(Component block, Component page, bool succeeded)
    {
        try
        {
            // An exception counts as carrying an action, so the branch is kept on the page.
            return KindOf(block, page, succeeded) == VanillaNodeKind.Action;
        }
        catch
        {
            return true;
        }
    }

    // Whether the page's cursor can reach the item; unknown counts as reachable.
    private static bool RegisteredInPage(CM_Item item, Component page)
    {
        try
        {
            // A null item, a page that is not a CM_PageBase, or a missing m_allItems all answer
            // true.
            if (item == null) return true;
            CM_PageBase? pageBase = page != null ? page.TryCast<CM_PageBase>() : null;
            var allItems = pageBase != null ? pageBase.m_allItems : null;
            if (allItems == null) return true;
            nint pointer = item.Pointer;
            // Linear search comparing native pointers, because entries are held as
            // iCellMenuCursorItem and must be cast back to CM_Item first.
            for (int i = 0; i < allItems.Length; i++)
            {
                iCellMenuCursorItem entry = allItems[i];
                if (entry == null) continue;
                var entryItem = entry.TryCast<CM_Item>();
                if (entryItem != null && entryItem.Pointer == pointer) return true;
            }
            return false;
        }
        catch
        {
            return true;
        }
    }

    /// <summary>
    /// Unlike the CM_Item overload, a null node or one that is not a CM_Item answers false.
    /// </summary>
    private static bool RegisteredInPage(Component node, Component page)
    {
        CM_Item? item = node != null ? node.TryCast<CM_Item>() : null;
        return item != null && RegisteredInPage(item, page);
    }

    private static bool LiveAction(CM_Item item, Component page)
    {
        try
        {
            if (item == null) return true;
            // ResultVanillaHidePolicy combines whether the item is active in the hierarchy with
            // whether the page's cursor can reach it; any failure counts as live.
            return ResultVanillaHidePolicy.IsLiveAction(item.gameObject.activeInHierarchy, RegisteredInPage(item, page));
        }
        catch
        {
            return true;
        }
    }

    private static bool ProvenVisual(Component node, Component page, bool succeeded)
    {
        try
        {
            // Proven by the Visual verdict or by any Renderer or CanvasRenderer anywhere below,
            // inactive ones included; an exception proves nothing.
            if (KindOf(node, page, succeeded) == VanillaNodeKind.Visual) return true;
            Renderer[] renderers = node.GetComponentsInChildren<Renderer>(true);
            if (renderers != null && renderers.Length != 0) return true;
            CanvasRenderer[] canvases = node.GetComponentsInChildren<CanvasRenderer>(true);
            return canvases != null && canvases.Length != 0;
        }
        catch
        {
            return false;
        }
    }

    // Moves off the page only the branches of a block that carry none of the
    // page's actions; the branch carrying the action is untouched.
    private static bool HideSafeBranches(Component block, string what, Component page, bool succeeded)
    {
        int moved = 0;
        try
        {
            Transform? root = block != null ? block.transform : null;
            if (root == null) return false;
            int children = root.childCount;
            // A block with zero or one child has no branches to separate, so false lets Hide fall
            // through to the drawing path.
            if (children <= 1) return false;
            for (int i = 0; i < children; i++)
            {
                Transform child = root.GetChild(i);
                Component? branch = child != null ? child.TryCast<Component>() : null;
                // A branch is moved only when every guard passes: not shared, no action, no
                // registered item, inside a decoration block and something drawn.
                if (branch == null || SharedOrRoot(branch) || CarriesAction(branch, page, succeeded)
                    || LiveActionIn(branch, page) || !InsideDecorationBlock(branch, page, succeeded, out _)
                    || !ProvenVisual(branch, page, succeeded)) continue;
                GameObject host = branch.gameObject;
                nint key = branch.Pointer;
                Vector3 position = child!.localPosition;
                // The original position and activeSelf are recorded under the branch's pointer
                // before anything is written, so PutBack has the pre-move values.
                ResultVanillaHold hold = Hidden.HoldMove(key, child, host, position.x, position.y, position.z,
                    host != null && host.activeSelf);
                // Only Y is changed, to AwayY; X and Z are taken from the hold.
                child.localPosition = new Vector3(hold.X, AwayY, hold.Z);
                if (host != null && host.activeSelf) host.SetActive(false);
                moved++;
            }
        }
        catch (System.Exception ex)
        {
            Plugin.Logger?.LogWarning($"[DIAG] the vanilla block '{what}' could not be put away branch by branch: {ex.Message}");
        }
        // Returning false when nothing moved lets Hide try the drawing path instead.
        if (moved == 0) return false;
        if (ResultReportPolicyStrict.OncePerPage(HeadingReports, "vanilla-block-branches-" + what))
            Plugin.Logger?.LogInfo($"[DIAG] the vanilla block '{what}' holds a control the player can press, so only the {moved} branch(es) of it that carry none of the page's own actions were moved off the page and switched off: the branch that carries the action is untouched, its own position and state were recorded before anything moved, and every branch comes back the moment hiding is switched off, the page changes or the results screen is left (1.19.55).");
        return true;
    }

    private static Component? LivePage(out bool succeeded)
    {
        // Prefers the page already recorded in _page, and only then looks for an active success
        // page, then an active fail page; with neither, null is returned and succeeded keeps
        // _succeeded.
        succeeded = _succeeded;
        if (_page != null) return _page;
        try
        {
            if (Success != null && Success.gameObject.activeInHierarchy)
            {
                succeeded = true;
                return Success;
            }
            if (Fail != null && Fail.gameObject.activeInHierarchy)
            {
                succeeded = false;
                return Fail;
            }
        }
        catch { }
        return null;
    }

    private static void Hide(Component block, string what, Component page, bool succeeded, bool visualOnly = false)
    {
        // Order of decisions: keep an existing hold, refuse shared or root blocks, then follow the
        // plan, whole move, branch move, keep a block with a button, and only then switch the
        // drawing off.
        if (block == null) return;
        // A block already held is kept away here and needs no new plan.
        if (HoldStillApplies(block, what)) return;
        if (SharedOrRoot(block))
        {
            if (ResultReportPolicyStrict.OncePerPage(HeadingReports, "vanilla-block-shared-" + what))
                Plugin.Logger?.LogWarning($"[DIAG] the vanilla block '{what}' is the result page itself or something the page hangs from, so it is left switched on: the board only puts away a block it stands in front of, and the page root belongs to the game.");
            return;
        }
        VanillaHidePlan plan = PlanOfBlock(block, page, succeeded);
        if (plan == VanillaHidePlan.Nothing)
        {
            if (ResultReportPolicyStrict.OncePerPage(HeadingReports, "vanilla-block-action-" + what))
                Plugin.Logger?.LogInfo($"[DIAG] the vanilla block '{what}' is the page's own control or an entry this build cannot describe, so it is left exactly where the page put it: nothing here may take a control off the page. The board does not depend on the space it would have freed.");
            return;
        }
        // visualOnly skips both moving paths, so only the drawing can be switched off.
        if (!visualOnly && plan == VanillaHidePlan.WholeBlock)
        {
            MoveOffPage(block, what);
            return;
        }
        // If no branch could be moved, the block falls through to the button check and the drawing
        // path.
        if (!visualOnly && plan == VanillaHidePlan.SafeBranches && HideSafeBranches(block, what, page, succeeded)) return;
        // A button anywhere in the block, inactive ones included, keeps it fully visible.
        if (HasButton(block))
        {
            if (ResultReportPolicyStrict.OncePerPage(HeadingReports, "vanilla-block-button-kept-" + what))
                Plugin.Logger?.LogInfo($"[DIAG] the vanilla block '{what}' carries a control of the player's that cannot be moved away from it, so the block is left visible exactly where the page put it: switching its drawing off would leave that control invisible but still pressable, which is worse than the decoration it replaces (1.19.59).");
            return;
        }
        SuppressVisual(block, what);
    }

    // Keeps an already held block away; a block that turned out to carry a
    // button is given back instead.
    private static bool HoldStillApplies(Component block, string what)
    {
        // Holds are keyed by the block's native pointer; without one there is nothing to keep.
        if (!Hidden.TryGetValue(block.Pointer, out ResultVanillaHold hold)) return false;
        try
        {
            // A block that now carries a button is given back and false is returned, so Hide
            // judges it again from scratch.
            if (HasButton(block))
            {
                GiveBack(block, hold, what);
                return false;
            }
            if (hold.MoveHeld)
            {
                var target = hold.Target as Transform;
                // Pushes the block away again if something has moved it back, using the recorded X
                // and Z.
                if (target != null && target.localPosition.y != AwayY)
                    target.localPosition = new Vector3(hold.X, AwayY, hold.Z);
                var host = hold.Host as GameObject;
                if (host != null && host.activeSelf) host.SetActive(false);
                return true;
            }
            if (hold.VisualHeld)
            {
                ReapplyDrawing(hold);
                return true;
            }
        }
        catch (System.Exception ex)
        {
            Plugin.Logger?.LogWarning($"[DIAG] the vanilla block '{what}' could not be kept away this frame: {ex.Message}");
            // After a failure the block is given back and false is returned, so Hide plans it
            // again.
            GiveBack(block, hold, what);
        }
        return false;
    }

    private static void GiveBack(Component block, ResultVanillaHold hold, string what)
    {
        try
        {
            // Drop only runs after PutBack returns; if PutBack throws, the record stays in Hidden.
            PutBack(hold);
            Hidden.Drop(hold.Key);
            if (ResultReportPolicyStrict.OncePerPage(HeadingReports, "vanilla-block-given-back-" + what))
                Plugin.Logger?.LogInfo($"[DIAG] the vanilla block '{what}' carries a control the player can press after all, so it is given back exactly where the page put it: its recorded position, active state, alpha and renderers are put back from the record alone, the block stays visible and pressable where the game drew it, and the board steps around it (1.19.59).");
        }
        catch (System.Exception ex)
        {
            Plugin.Logger?.LogWarning($"[DIAG] the vanilla block '{what}' could not be given back: {ex.Message}");
        }
    }

    private static void ReapplyDrawing(ResultVanillaHold hold)
    {
        // Writes only when the value differs from hidden for the group alpha and for each
        // renderer; canvas alpha is set to zero every time.
        var group = hold.Group as CanvasGroup;
        if (group is not null && group.alpha != 0f) group.alpha = 0f;
        for (int i = 0; i < hold.Renderers.Length; i++)
        {
            var renderer = hold.Renderers[i] as Renderer;
            if (renderer == null) continue;
            // Each renderer is guarded on its own, so one that throws does not stop the rest.
            try
            {
                if (renderer.enabled) renderer.enabled = false;
            }
            catch { }
        }
        for (int i = 0; i < hold.Canvas.Length; i++)
        {
            var canvas = hold.Canvas[i] as CanvasRenderer;
            if (canvas == null) continue;
            try
            {
                canvas.SetAlpha(0f);
            }
            catch { }
        }
    }
}
