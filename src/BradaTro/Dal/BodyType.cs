namespace BradaTro.Dal
{
  /// <summary>
  /// Type de corps d'un message
  /// </summary>
  public enum BodyType 
  {
    /// <summary>
    /// Corps vide
    /// </summary>
    Empty = 0,
    /// <summary>
    /// Corps texte
    /// </summary>
    Txt = 1,
    /// <summary>
    /// Corps HTML
    /// </summary>
    Html = 2
  }
}
