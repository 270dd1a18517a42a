// Stand-in for the game's own character types (Assembly-CSharp, global namespace): a player's
// character with its data and afflictions. The local one walks with WASD. Only the members that
// the plugin, the example and the tests call.
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

public class Character : MonoBehaviour
{
    private const float WalkSpeed = 4f;
    public static List<Character> AllCharacters = new List<Character>();
    public static List<Character> AllBotCharacters = new List<Character>();
    public static Character localCharacter;
    public string characterName;
    public CharacterData data = new CharacterData();
    public CharacterRefs refs = new CharacterRefs();
    /// <summary>Multiplies the character's own walking speed.</summary>
    public float movementModifier = 1f;

    private void Awake()
    {
        AllCharacters.Add(this);
        refs.afflictions = gameObject.AddComponent<CharacterAfflictions>();
        refs.afflictions.character = this;
    }

    private void OnDestroy() { AllCharacters.Remove(this); AllBotCharacters.Remove(this); }

    private void Update()
    {
        if (this != localCharacter || data.fullyPassedOut) return;
        float x = (Input.GetKey(KeyCode.D) ? 1f : 0f) - (Input.GetKey(KeyCode.A) ? 1f : 0f);
        float z = (Input.GetKey(KeyCode.W) ? 1f : 0f) - (Input.GetKey(KeyCode.S) ? 1f : 0f);
        transform.position += new Vector3(x, 0f, z).normalized * (WalkSpeed * movementModifier * Time.deltaTime);
    }

    /// <summary>The game's own knockout, which an invincible character does not take.</summary>
    public void PassOut()
    {
        if (data.invincible) return;
        RPCA_PassOut();
    }

    [PunRPC]
    public void RPCA_PassOut() { data.fullyPassedOut = true; }

    [PunRPC]
    public void RPCA_UnPassOut() { data.fullyPassedOut = false; }
}

public class CharacterData
{
    public bool dead;
    public bool fullyPassedOut;
    public bool invincible;
    public float currentStamina = 1f;
    public float TotalStamina = 1f;
}

public class CharacterRefs
{
    public CharacterAfflictions afflictions;
}

public class CharacterAfflictions : MonoBehaviour
{
    public enum STATUSTYPE { Injury = 0, Cold = 2, Poison = 3, Drowsy = 6 }
    internal Character character;
    public float[] currentStatuses = new float[15];

    /// <summary>The game's own effects; an invincible character takes no injury.</summary>
    public void SetStatus(STATUSTYPE type, float value)
    {
        if (type == STATUSTYPE.Injury && character.data.invincible) return;
        currentStatuses[(int)type] = value;
    }

    [PunRPC]
    public void RPC_ApplyStatusesFromFloatArray(float[] statuses)
    {
        for (int i = 0; i < currentStatuses.Length && i < statuses.Length; i++) currentStatuses[i] = statuses[i];
    }
}
