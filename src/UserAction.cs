/*
 * Three outcomes of a user's choice; None, being 0, is the enum's default value.
 */
namespace BTEAdapter
{
    enum UserAction
    {
        None,
        Done,
        Stop
    }
}
