// Stand-in for the game's own world types (Assembly-CSharp, global namespace): items, campfires
// and the main camera's movement. Only the members that the plugin, the example and the tests call.
using System.Collections.Generic;
using UnityEngine;

public class Item : MonoBehaviour
{
    public static List<Item> ALL_ACTIVE_ITEMS = new List<Item>();
    /// <summary>Who holds it; a held item's object is inactive.</summary>
    public Character holder;
    private Vector3 _velocity;

    private void Awake() { ALL_ACTIVE_ITEMS.Add(this); }
    private void OnDestroy() { ALL_ACTIVE_ITEMS.Remove(this); }
    private void Update() { transform.position += _velocity * Time.deltaTime; }

    /// <summary>Puts the item into the interactor's hands.</summary>
    public void Interact(Character interactor)
    {
        holder = interactor;
        _velocity = Vector3.zero;
        gameObject.SetActive(false);
    }

    /// <summary>Leaves the holder's hand with this velocity and flies on each frame.</summary>
    public void Throw(Vector3 velocity)
    {
        transform.position = holder.transform.position + Vector3.up * 1.5f;
        holder = null;
        _velocity = velocity;
        gameObject.SetActive(true);
    }
}

public class Campfire : MonoBehaviour { }

public class MainCameraMovement : MonoBehaviour
{
    /// <summary>Keeps the main camera at the local character's eyes.</summary>
    private void LateUpdate()
    {
        if (Character.localCharacter == null) return;
        transform.position = Character.localCharacter.transform.position + Vector3.up * 1.6f;
    }
}
