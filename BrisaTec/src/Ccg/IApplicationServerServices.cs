namespace BrisaTec.Ccg
{ 
}
