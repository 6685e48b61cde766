/*
 * Copies a text asset's contents into a text label each time the object is enabled.
 */
using UnityEngine;
using TMPro;
using UnityEngine.UI;

public class PrivacyPolicy : MonoBehaviour
{
    [SerializeField]
    private TextAsset privacyPolicy;

    [SerializeField]
    private TextMeshProUGUI policyText;


    public void OnEnable()
    {
        policyText.text = privacyPolicy.text;
    }
}
