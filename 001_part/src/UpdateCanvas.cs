/*
 * Status panel that hides itself at Start and shows whatever text ChangeMessage is given.
 */
using TMPro;
using UnityEngine;

public class UpdateCanvas : MonoBehaviour
{
    [SerializeField] private TextMeshProUGUI statusMessage;

    public void Start()
    {
        gameObject.SetActive(false);
    }

    public void ChangeMessage(string message)
    {
        statusMessage.text = message;
    }
}
