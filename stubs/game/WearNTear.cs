// Stand-in for the game's WearNTear (Valheim, not served by any registry): a piece's health, kept in
// its ZDO (ZDOVars.s_health, starting at m_health), and the model shown for it (m_new above 75 %,
// m_worn above 25 %, m_broken below). Destroy takes the piece out of the world on its owner.
// Host-only additions: ApplyDamage(float) stands for the wear and hits the game itself deals (at zero
// health it calls Destroy); GetHealth() reads the current health.
using System.Runtime.CompilerServices;
using UnityEngine;

public class WearNTear : MonoBehaviour
{
    public enum MaterialType { Wood, Stone, Iron, HardWood }

    public MaterialType m_materialType;
    public float m_health = 100f;
    public bool m_supports = true;
    public bool m_noRoofWear = true;
    public bool m_noSupportWear = true;
    public bool m_autoCreateFragments = true;
    public GameObject m_new;
    public GameObject m_worn;
    public GameObject m_broken;
    public EffectList m_hitEffect = new EffectList();
    public EffectList m_destroyedEffect = new EffectList();

    ZNetView View => GetComponent<ZNetView>();

    /// <summary>Host-only: the current health.</summary>
    public float GetHealth()
    {
        var view = View;
        return view && view.IsValid() ? view.GetZDO().GetFloat(ZDOVars.s_health, m_health) : m_health;
    }

    /// <summary>Host-only: deals damage on the owner, updates the model and destroys at zero health.</summary>
    public void ApplyDamage(float damage)
    {
        var view = View;
        if (!view || !view.IsValid() || !view.IsOwner() || damage <= 0f) return;
        float health = GetHealth() - damage;
        view.GetZDO().Set(ZDOVars.s_health, health);
        m_hitEffect.Create(transform.position, transform.rotation);
        ShowState(health);
        if (health <= 0f) Destroy();
    }

    void ShowState(float health)
    {
        float share = m_health > 0f ? health / m_health : 0f;
        bool fresh = share > .75f, worn = !fresh && share > .25f, broken = !fresh && !worn;
        // One object may stand for several states, so each is active when any of its states holds.
        foreach (var model in new[] { m_new, m_worn, m_broken })
            if (model) model.SetActive(model == m_new && fresh || model == m_worn && worn || model == m_broken && broken);
    }

    /// <summary>Destroys the piece through the scene, on the ZDO's owner only.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Destroy()
    {
        var view = View;
        if (!view || !view.IsValid() || !view.IsOwner()) return;
        m_destroyedEffect.Create(transform.position, transform.rotation);
        ZNetScene.instance.Destroy(gameObject);
    }
}
