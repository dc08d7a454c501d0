using HandsOverSkins.API;
using HandsOverSkins.Core;
using HandsOverSkins.Patches;
using Jaws.Characters;
using Jaws.Utilities.Materials;
using UnityEngine;

namespace HandsOverSkins.Tests;

// Rules of what a worn skin looks like: hidden parts, materials, stumps, rig maths.
public class RulesRendering
{
    [Fact]
    public void HiddenPartsFollowReplacedPartsAndDefaultMeshNames()
    {
        using var scope = new RulesScope();
        scope.Wear(ECharacterType.Ben, ESkinType.Default);
        var m = Host.Play(ECharacterType.Ben);
        var model = m.characterVisualController.aliveObject.transform;
        var logic = m.characterVisualController._aliveSkinLogic;

        // Replaces the head (so the hair goes too), hides the left arm; an empty ArmR list replaces nothing.
        var head = RulesScope.Renderer("rules_head");
        var skin = new CustomSkin { Id = "rules-hide", Character = ECharacterType.Ben, RequiredLevel = 99 };
        skin.BodyParts[ESkinBodyPart.Head] = new() { head };
        skin.BodyParts[ESkinBodyPart.ArmR] = new();
        skin.HiddenParts.Add(ESkinBodyPart.ArmL);
        Assert.True(SkinAPI.RegisterSkin(skin));
        scope.Unlist(skin);

        // Default meshes outside the game's part lists go by name suffix, in any case (not rope_ ones).
        foreach (var name in new[] { "Prop_HAIR", "Prop_arm_l", "Prop_hand_r", "Prop_outfit", "rope_tie_hair" })
            RulesScope.Renderer(name, model);
        RulesScope.Renderer("Mod_head", model).sharedMesh = head.sharedMesh;  // a mod skin's mesh, whatever its name
        string[] Hidden() => model.GetComponentsInChildren<SkinnedMeshRenderer>(true)
            .Where(HiddenParts.IsHidden).Select(r => r.name).Order(StringComparer.Ordinal).ToArray();

        logic.TrySetSkin(skin.SkinType);
        Assert.Equal(new[] { "Ben_hair", "Ben_hand_l", "Ben_head", "Prop_HAIR", "Prop_arm_l" }, Hidden());
        logic.TrySetSkin(ESkinType.Default);
        Assert.Empty(Hidden());
        Assert.NotEmpty(Host.Materials(Host.Renderer(m, "Prop_HAIR")));
    }

    [Fact]
    public void MaterialModeFollowsTheGhostCallsAndIsReassertedAfterARepaint()
    {
        using var scope = new RulesScope();
        var coat = Host.Skin("test-gloria-coat");
        scope.Wear(ECharacterType.Gloria, coat.SkinType);
        var m = Host.Play(ECharacterType.Gloria);
        var cvc = m.characterVisualController;
        string cloth = $"HOS_{(int)coat.SkinType}_Cloth", skinMat = $"HOS_{(int)coat.SkinType}_Skin";
        string Look() => Host.Materials(Host.Renderer(m, "Coat(Clone)"))[0] + " " + Host.Materials(Host.Renderer(m, "HandL(Clone)"))[0];
        // The game repaints with fresh alive copies; only the remembered mode can bring the ghost back.
        string Repainted(EMaterialContentType type)
        {
            cvc.ReplaceMaterials(type);
            cvc._aliveSkinLogic.TrySetSkin(coat.SkinType);
            return Look();
        }

        scope.Set(Plugin.Cfg.GhostOnlyWhenDead, false);
        Assert.Equal($"{cloth}_Ghost Skin_Ghost", Repainted(EMaterialContentType.Body));
        Assert.Equal($"{cloth}_Ghost Skin_Ghost", Repainted(EMaterialContentType.Hands));  // the body stays ghost
        Assert.Equal($"{cloth} {skinMat}", Repainted(EMaterialContentType.Default));
        Assert.Equal($"{cloth} Skin_Ghost", Repainted(EMaterialContentType.Hands));  // hands only

        // By default the living keep their look in a ghost round and turn ghost when they die.
        scope.Set(Plugin.Cfg.GhostOnlyWhenDead, true);
        Assert.Equal($"{cloth} {skinMat}", Repainted(EMaterialContentType.Body));
        m.IsDead = true;
        Assert.Equal($"{cloth}_Ghost Skin_Ghost", Look());

        // A material without a ghost keeps its alive one (not its dead one).
        var cape = new CustomSkin { Id = "rules-cape", Character = ECharacterType.Gloria, RequiredLevel = 99 };
        cape.BodyParts[ESkinBodyPart.Shirt] = new() { RulesScope.Renderer("rules_cape") };
        cape.Materials["rules_cape"] = new MaterialOptions { AutoGhost = false };
        Assert.True(SkinAPI.RegisterSkin(cape));
        scope.Unlist(cape);
        cvc._aliveSkinLogic.TrySetSkin(cape.SkinType);
        Assert.Equal($"HOS_{(int)cape.SkinType}_rules_cape", Host.Materials(Host.Renderer(m, "rules_cape"))[0]);
    }

    [Fact]
    public void CutSidesCountOnlyShownCutMeshesByTheirSideMarker()
    {
        using var scope = new RulesScope();
        scope.Wear(ECharacterType.Garp, ESkinType.Default);
        var m = Host.Play(ECharacterType.Garp);
        var logic = m.characterVisualController._aliveSkinLogic;
        var model = m.characterVisualController.aliveObject.transform;

        Assert.Equal((false, false), Stumps.CutSides(logic));  // the game's cut meshes are there but off
        logic.CutHand(true);
        Assert.Equal((false, true), Stumps.CutSides(logic));
        logic.CutHand(false);
        Assert.Equal((true, true), Stumps.CutSides(logic));
        logic.RestoreHands();
        RulesScope.Renderer("Sleeve_cutted", model);  // no side marker: ignored
        var both = RulesScope.Renderer("Sleeve_R_L_cutted", model);
        Assert.Equal((true, false), Stumps.CutSides(logic));  // both markers count as left only
        both.gameObject.SetActive(false);
        Assert.Equal((false, false), Stumps.CutSides(logic));

        // Cut under a stump skin, then a game skin: the game's cut mesh shows again.
        scope.Wear(ECharacterType.Gloria, Host.Skin("test-gloria-coat").SkinType);
        var g = Host.Play(ECharacterType.Gloria);
        g.characterVisualController._aliveSkinLogic.CutHand(false);
        g.characterVisualController._aliveSkinLogic.TrySetSkin(ESkinType.Default);
        Assert.Equal(["Gloria_Stump"], Host.Materials(Host.Renderer(g, "Gloria_hand_L_cutted")));
    }

    [Theory]
    [InlineData(0.3f, -0.2f, 0.1f, 0.3742f)]  // within reach: the hand lands on the target
    [InlineData(1f, 0f, 0f, 0.5499f)]  // too far: the arm straightens toward it
    [InlineData(0.01f, 0f, 0f, 0.0501f)]  // too close: folded as far as the bones allow
    [InlineData(0f, -0.4f, 0f, 0.4f)]  // along the straight arm: bends in the upper bone's plane
    [InlineData(0f, 0f, 0f, 0.0501f)]  // at the shoulder: keeps the hand's direction
    public void TwoBoneIkReachesAsFarAsTheBonesAllowAndKeepsTheHandRotation(float x, float y, float z, float reach)
    {
        Transform upper = new GameObject("rules-upper").transform, lower = new GameObject("rules-lower").transform,
            hand = new GameObject("rules-hand").transform;
        lower.SetParent(upper, false);
        hand.SetParent(lower, false);
        lower.localPosition = new Vector3(0f, -0.3f, 0f);
        hand.localPosition = new Vector3(0f, -0.25f, 0f);
        var handRot = Quaternion.Euler(10f, 20f, 30f);
        hand.rotation = handRot;
        var target = new Vector3(x, y, z);

        FollowRigs.SolveTwoBone(upper, lower, hand, target, 1f);
        var dir = target.sqrMagnitude > 0f ? target.normalized : Vector3.down;
        Assert.True(Vector3.Distance(dir * reach, hand.position) < 1e-3f);
        Assert.True(Quaternion.Angle(handRot, hand.rotation) < 0.1f);
    }

    [Fact]
    public void JiggleStepsAtAFixedRateOfAtMostFourStepsAFrame()
    {
        const float step = 1f / 60f;
        // How far a sideways tip has sagged under gravity after these frame times.
        static float Sag(params float[] frames)
        {
            var bone = new GameObject("rules-bone").transform;
            bone.SetParent(new GameObject("rules-jiggle").transform, false);
            var sim = new JiggleSim();
            sim.Add(bone, Quaternion.identity, new Vector3(0.2f, 0f, 0f), 0f, 0f, 1f);
            foreach (var dt in frames) sim.Update(dt);
            return -(bone.rotation * Vector3.right).y;
        }

        float one = Sag(step), four = Sag(step, step, step, step);
        Assert.True(one > 0f && four > one);
        Assert.Equal(0f, Sag(0.01f), 6);  // less than a step: no motion yet
        Assert.Equal(one, Sag(0.01f, 0.01f), 6);  // short frames add up to a step
        Assert.Equal(four, Sag(0.1f), 6);  // capped at four steps
        Assert.Equal(four, Sag(0.1f, 0.01f), 6);  // the capped frame's remainder is dropped
    }
}
