namespace EdgeDetection.Converters
{
}
