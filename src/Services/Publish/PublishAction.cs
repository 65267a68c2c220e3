/*
 * Names the three kinds of change a publish step records.
 */
namespace ObnoTra.Services.Publish;

public enum PublishAction { Add, Change, Delete }
