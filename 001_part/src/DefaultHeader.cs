/*
 * Shows or hides the shared header's back, menu, account and settings controls, plus a group of
 * app controls that are toggled together.
 */
using UnityEngine;

public class DefaultHeader : MonoBehaviour
{

  [SerializeField]
  private GameObject backButton;
  [SerializeField]
  private GameObject menuButton;
  [SerializeField]
  private GameObject accountDropdown;
  [SerializeField]
  private GameObject settingsButton;
  [SerializeField]
  private GameObject[] appControls;

  public void SetBackButton(bool toOn)
  {
    backButton.SetActive(toOn);
  }

  public void SetMenuButton(bool toOn)
  {
    menuButton.SetActive(toOn);
  }

  public void SetAccountDropdown(bool toOn)
  {
    accountDropdown.SetActive(toOn);
  }

  public void SetSettingsButton(bool toOn)
  {
    settingsButton.SetActive(toOn);
  }

  public void SetAppControls(bool toOn)
  {
    // Every entry in appControls gets the same state; an empty array changes nothing.
    foreach (GameObject control in appControls)
    {
      control.SetActive(toOn);
    }
  }
}
