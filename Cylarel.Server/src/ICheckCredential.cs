/*
 * Contract for deciding, from one string each, whether a login is accepted and whether a logout
 * may proceed.
 */
namespace Cylarel.Server
{
	/// <summary>
	/// Interface permettant d'implementer une classe qui
	/// verifie les informations de connexions d'un utilisateur
	/// </summary>
  public interface ICheckCredential
  {
    bool CheckCredential(string credential);
    bool CanLogout(string logout);
  }

}
