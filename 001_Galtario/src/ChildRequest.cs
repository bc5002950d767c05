internal class ChildRequest : DbCommandInfo {
}
