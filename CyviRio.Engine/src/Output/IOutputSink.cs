namespace CyviRio.Engine.Output;

/// <summary>
/// Où vont les sorties du cœur. Les codes sont ceux d'InputIds : touches 1..511, souris 512..518.
/// </summary>
internal interface IOutputSink
{
    void Down(int output);

    void Up(int output);
}
