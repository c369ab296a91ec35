namespace BradaTro.Dal
{
  /// <summary>
  /// Type d'adresse d'un message
  /// </summary>
  public enum AddressType
  {
    /// <summary>
    /// Adresse de l'emetteur  
    /// </summary>
    From =  0,
    /// <summary>
    /// Adresse du destinataire
    /// </summary>
    To =  1,
    /// <summary>
    /// Adresse du destinataire d'une copie conforme
    /// </summary>
    CC =  2,
    /// <summary>
    /// Adresse de l'emetteur d'origine (pour restaurer OWA)
    /// </summary>
    EFrom = 3,
    /// <summary>
    /// Adresse du destinataire d'origine (pour restaurer OWA)
    /// </summary>
    ETo = 4
  }
}
