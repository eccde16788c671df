using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using MaterialDesignThemes.Wpf;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using WordOllama.Models;
using WordOllama.lib;

namespace WordOllama.NewUI
{
    /// <summary>
    /// Values follow declaration order from 0, so an unset type is System; reordering or inserting
    /// members renumbers the later ones wherever they are stored as integers.
    /// </summary>
    public enum ChatMessageType
    {
        /// <summary>System message.</summary>
        System,
        /// <summary>Brief status update.</summary>
        Thought,
        /// <summary>Tool/action currently executing.</summary>
        Action,
        /// <summary>Tool/action completed result.</summary>
        Result,
        /// <summary>Question to the user.</summary>
        Question,
        /// <summary>User message.</summary>
        User,
        /// <summary>Error message.</summary>
        Error,
        /// <summary>Session plan.</summary>
        Plan,
        /// <summary>Group of related thoughts/actions/results.</summary>
        StepGroup
    }
}
