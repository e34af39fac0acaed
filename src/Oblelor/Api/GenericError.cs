namespace Oblelor.Api
{
 /// <summary>
 /// When a JSON handler returns this with Error set, ApiBaseJson answers with status 400.
 /// </summary>
 public class GenericError
 {
   public string Error;

   public GenericError()
   {
     
   }

   public GenericError(string error)
   {
     Error = error;
   }
 }
}
