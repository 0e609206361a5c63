# Stand-in for avatar_runner.pyc: the avatar runner is not part of this project; the studio only seals this file.
