using System;
using System.Collections;

namespace BradaTro.Dal
{
  /// <summary>
  /// Cette classe permet la comparaison de 2 DalThread selon la date descendante.
  /// </summary>
  public class DalThreadDateDescComparer : IComparer
  {
    /// <summary>
    /// Orders threads newest first by LastDate, so sorting an ArrayList with it puts the most
    /// recent thread at index 0.
    /// </summary>
    public int Compare(Object x, Object y) 
    {
      DalThread a = x as DalThread;
      DalThread b = y as DalThread;

      // Anything that is not a DalThread, including null, compares as equal and keeps no defined
      // position.
      if(a == null || b == null)
      {
        return 0;
      }

      return DateTime.Compare(a.LastDate, b.LastDate) * -1;
    }
  }
}
